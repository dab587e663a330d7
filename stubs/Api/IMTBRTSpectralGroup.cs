// Replacement of the maker's API assembly: the spectral group (the servos that split the emission
// light onto the spectral detectors), its modes and events.
namespace ZENLELIO.MTB.Api
{
    using System.Collections.Generic;

    public enum MTBRTSpectralGroupOperationMode
    {
        None,
        ChannelMode,
        LambdaScan,
        Manual,
    }

    public delegate void MTBRTSpectralGroupOperationModeChangedHandler(MTBRTSpectralGroupOperationMode mode);

    public delegate void MTBRTSpectralGroupChannelModeSettingsChangedHandler(List<IMTBRTSpectralGroupBand> bands, List<double> blockingWavelength);

    public delegate void MTBRTSpectralGroupLambdaScanSettingsChangedHandler(double centerWavelength, double width, List<double> blockingWavelength);

    public interface IMTBRTSpectralGroup : IMTBComponent
    {
        event MTBRTSpectralGroupOperationModeChangedHandler MTBRTOperationModeChangedEvent;

        event MTBRTSpectralGroupChannelModeSettingsChangedHandler MTBRTChannelModeSettingsChangedEvent;

        event MTBRTSpectralGroupChannelModeSettingsChangedHandler MTBRTChannelModeSettingsSettledEvent;

        event MTBRTSpectralGroupLambdaScanSettingsChangedHandler MTBRTLambdaScanSettingsChangedEvent;

        event MTBRTSpectralGroupLambdaScanSettingsChangedHandler MTBRTLambdaScanSettingsSettledEvent;

        MTBRTSpectralGroupOperationMode OperationMode { get; }

        string ClientID { get; set; }

        double BlockingWavelengthMin { get; }

        double BlockingWavelengthMax { get; }

        int NumberOfWavelengthBlocker { get; }

        void Reset();

        void Advise(object toAdvise);

        void Unadvise(object toUnadvise);

        string[] GetDetectorIDs();

        double GetShortWavelengthMin(string detectorID);

        double GetShortWavelengthMax(string detectorID);

        double GetLongWavelengthMin(string detectorID);

        double GetLongWavelengthMax(string detectorID);

        bool CheckChannelModeSettings(List<IMTBRTSpectralGroupBand> bands, List<double> blockingWavelength,
                                      out List<IMTBRTSpectralGroupBand> limitedBands, out List<double> limitedBlockingWavelength);

        bool SetChannelMode(MTBCmdSetModes mode, List<IMTBRTSpectralGroupBand> bands, List<double> blockingWavelength);

        bool SetChannelMode(string clientID, MTBCmdSetModes mode, List<IMTBRTSpectralGroupBand> bands, List<double> blockingWavelength);

        void GetChannelModeSettings(out List<IMTBRTSpectralGroupBand> bands, out List<double> blockingWavelength);

        double[] GetAvailableSlitWidths();

        double GetLambdaScanCenterWavelengthMin(double width);

        double GetLambdaScanCenterWavelengthMax(double width);

        bool SetLambdaScan(MTBCmdSetModes mode, double centerWavelength, double width, List<double> blockingWavelength);

        bool SetLambdaScan(string clientID, MTBCmdSetModes mode, double centerWavelength, double width, List<double> blockingWavelength);

        void GetLambdaScanSettings(out double centerWavelength, out double width, out List<double> blockingWavelength);
    }
}
