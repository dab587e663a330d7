// Replacement of the maker's API assembly: generic access to the ports (RT-IO objects) of a port device.
namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// How often the ports are polled; one value for all ports.
    /// </summary>
    public enum MTBRTPortPollingFrequency
    {
        Off,
        Low,
        Normal,
        High,
    }

    public interface IMTBRTPortDevice : IMTBDevice
    {
        MTBRTPortPollingFrequency GetPollingFrequency(string portKey);

        object GetPortValue(string portKey);

        bool GetValueRange(string portKey, out object minValue, out object maxValue);

        bool GetThrowEventsDuringTriggeredExperiments(string portKey);

        bool SetPollingFrequency(string portKey, MTBRTPortPollingFrequency newValue);

        bool SetPortValue(string portKey, object newValue);

        bool SetThrowEventsDuringTriggeredExperiments(string portKey, bool newValue);
    }
}
