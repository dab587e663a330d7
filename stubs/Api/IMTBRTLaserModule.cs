// Replacement of the maker's API assembly: the laser modules as the host sees them.
namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// A setting of a laser module: on/off and intensity of each laser line, by line ID.
    /// </summary>
    public interface IMTBRTLaserModuleSetting
    {
        /// <summary>
        /// False when the setting holds no such line.
        /// </summary>
        bool GetLineIntensity(string lineID, out double intensity);

        bool GetLineOnOff(string lineID, out MTBOnOff onOff);

        /// <summary>
        /// False when the setting holds no such line.
        /// </summary>
        bool SetLineIntensity(string lineID, double intensity);

        bool SetLineOnOff(string lineID, MTBOnOff onOff);

        IMTBRTLaserModuleSetting Clone();
    }

    public interface IMTBRTLaserModuleRGB : IMTBComponent
    {
    }

    public interface IMTBRTLaserModuleV : IMTBComponent
    {
    }

    public interface IMTBRTLaserModuleNLO : IMTBComponent
    {
    }

    /// <summary>
    /// A shutter inside a laser module (the main shutter or a laser's shutter).
    /// </summary>
    public interface IMTBInternalShutter
    {
        bool IsOpen { get; }

        bool IsClosed { get; }

        bool Open(MTBCmdSetModes mode);

        bool Close(MTBCmdSetModes mode);
    }

    public enum MTBRTValidationResult
    {
        Match,
    }

    /// <summary>
    /// Who drives the AOTF lines of an MDS controller.
    /// </summary>
    public enum MTBAOTFControlMode
    {
        Software,
    }
}
