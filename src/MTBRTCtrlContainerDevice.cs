namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// A device that holds other devices (its slaves).
    /// </summary>
    public class MTBRTCtrlContainerDevice : MTBCtrlDevice
    {
        public MTBRTCtrlContainerDevice(MTBCtrlRoot root)
            : base(root)
        {
        }
    }
}
