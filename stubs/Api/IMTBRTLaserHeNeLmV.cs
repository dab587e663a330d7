// Replacement of the maker's API assembly: the HeNe laser's operation mode and power switch.
namespace ZENLELIO.MTB.Api
{
    public enum MTBRTLaserHeNeLmVOperationMode
    {
        None,
        ContinuousWave,
        PulsedMode20MHz,
        PulsedMode50MHz,
        PulsedMode80MHz,
    }

    public interface IMTBRTLaserHeNeLmV
    {
        double GetPowerSwitchAttenuation();

        bool SetPowerSwitch(bool value);

        bool GetPowerSwitch();

        bool SetOperationMode(MTBRTLaserHeNeLmVOperationMode mode);

        MTBRTLaserHeNeLmVOperationMode GetOperationMode();
    }
}
