// Replacement of the maker's API assembly: the exception every MTB call throws.
namespace ZENLELIO.MTB.Api
{
    using System;

    public class MTBException : Exception
    {
        /// <summary>
        /// The code used where a caller names no specific one.
        /// </summary>
        public const MTBExceptionCode MTB_UNSPECIFIED_ERROR = MTBExceptionCode.Common_UNDEFINED;

        public MTBException(string message, MTBExceptionCode code)
            : base(message)
        {
            Code = code;
        }

        /// <summary>
        /// The arguments name where the error happened; they are appended to the message.
        /// </summary>
        public MTBException(string message, MTBExceptionCode code, Exception inner, params object[] args)
            : base(args == null || args.Length == 0 ? message : message + ": " + string.Join(", ", args), inner)
        {
            Code = code;
        }

        public MTBExceptionCode Code { get; private set; }
    }
}
