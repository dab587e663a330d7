namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControlKernel;
    using ZENLELIO.MTB.MicControlKernelMDS;

    /// <summary>
    /// Implements the MTBRTCtrlDeviceLaserModuleNLO for the LSM880
    /// </summary>
    public class MTBRTCtrlDeviceLaserModuleNLO :
                 MTBRTCtrlDeviceLaserModuleLSM880
    {
        public MTBRTCtrlDeviceLaserModuleNLO(MTBCtrlRoot root) : base(root)
        {
        }

        /// <summary>
        /// The NLO laser device is skipped here because the laser module sets it up itself. It
        /// still counts as a success, so the module's slave loop does not fail on it.
        /// </summary>
        protected override bool InitSlaveDevice(IMTBDevice device)
        {
            if(device is MTBRTCtrlDeviceLaserNLO)
            {
                // ignore MTBRTCtrlDeviceLaserNLO, this is initialized by the laser module itself
                return true;
            }

            return base.InitSlaveDevice(device);
        }
    }
}
