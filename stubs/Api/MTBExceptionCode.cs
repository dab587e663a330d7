// Replacement of the maker's API assembly: error codes, with the members the files name.
namespace ZENLELIO.MTB.Api
{
    public enum MTBExceptionCode
    {
        None = 0,
        Common_UNDEFINED,
        MTBERR_EXCEPT,
        MTBERR_FAIL,
        AccessDenied,
        NotActive,
        Locked,
        WrongLockingID,
        ClntComponentIdNotValid,
        ClntWrongLockingID,
        CompInUnexpectedOpMode,
        CompModeNotPossible,
        CompNotAccessible,
        AsynchCmdReceDevStatErr,
        Conf_Errorconfigfile,
        ConfigFileInvalid,
        Err_RuntimeEnv_XmlExc,
    }

    /// <summary>
    /// Codes of the kernel; each is cast to the MTBExceptionCode of the same meaning.
    /// </summary>
    public enum MTBKernelExceptionCode
    {
        ERR_CONFIG_FILE = MTBExceptionCode.Conf_Errorconfigfile,
    }
}
