namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// The LVDS device of a laser module: the laser interface program that runs the module's
    /// lines. Subclasses name the program.
    /// </summary>
    public abstract class MTBRTCtrlDeviceLVDSLaserModuleLSM : MTBRTCtrlLVDSDevice
    {
        protected MTBRTCtrlDeviceLVDSLaserModuleLSM(MTBCtrlRoot root)
            : base(root)
        {
        }
    }
}
