namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// A device held by a container device.
    /// </summary>
    public interface IMTBRTSlaveDevice
    {
        MTBRTCtrlContainerDevice ContainerDevice { get; set; }
    }
}
