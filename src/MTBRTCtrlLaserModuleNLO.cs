namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControlKernelMDS;

    /// <summary>
    /// This class implements the laser module
    /// of the NLO laser
    /// </summary>
    public class MTBRTCtrlLaserModuleNLO : MTBRTCtrlLaserModuleLSM880, IMTBRTLaserModuleNLO
    {
        /// <summary>
        /// This adds no behaviour; it exists so the NLO module is exposed through
        /// IMTBRTLaserModuleNLO.
        /// </summary>
        public MTBRTCtrlLaserModuleNLO(MTBCtrlDevice device) : base(device)
        {

        }
    }
}
