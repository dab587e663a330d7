// Replacement of the maker's API assembly: the message table behind GetResString.
namespace ZENLELIO.MTB.Api
{
    using System.Collections.Generic;

    public class MTBResource
    {
        private static readonly MTBResource s_Instance = new MTBResource();

        private readonly Dictionary<string, string> m_Strings = new Dictionary<string, string>
        {
            { "errConfigFile", "Error in the configuration file" },
            { "errNotControllable", "The component is not controllable" },
            { "errNotActive", "The component is not active" },
            { "errLocked", "The component is locked" },
            { "errWrongLockingID", "The component is locked by another client" },
            { "errChannelModeNotPossible", "The channel mode is not possible" },
            { "errLambdaScanModeNotPossible", "The lambda scan mode is not possible" },
            { "errSpectralGroupTimeout", "The spectral group did not settle in time" },
        };

        public static MTBResource Instance
        {
            get { return s_Instance; }
        }

        /// <summary>
        /// Returns the text of a key; an unknown key is returned as it is.
        /// </summary>
        public string GetResString(string key)
        {
            string text;
            return m_Strings.TryGetValue(key, out text) ? text : key;
        }
    }
}
