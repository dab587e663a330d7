// Replacement of the maker's API assembly: the laser safety manager, which knows the changer
// positions each safety mode of the system needs.
namespace ZENLELIO.MTB.Api
{
    using System.Collections.Generic;

    public interface IMTBRTLaserSafetyManager : IMTBComponent
    {
        /// <summary>
        /// The position of each changer (by ID) in the mode; empty for a mode not configured.
        /// </summary>
        Dictionary<string, int> GetLaserSafetyModeChangerPositions(MTBRTLaserSafetyMode mode);
    }

    /// <summary>
    /// The safety modes of the system, named in the configuration (&lt;Mode Id="name"&gt;).
    /// </summary>
    public enum MTBRTLaserSafetyMode
    {
        /// <summary>
        /// The specimen is observed through the eyepieces.
        /// </summary>
        Visual,

        /// <summary>
        /// The lasers scan the specimen.
        /// </summary>
        Scanning,
    }
}
