namespace ZENLELIO.MTB.MicControl
{
    using System.Reflection;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControlKernel;
    using ZENLELIO.MTB.MicControlKernelCan29;

    /// <summary>
    /// Implements the MTBRTDeviceLVDSLaserModuleNLO.
    /// </summary>
    internal class MTBRTCtrlDeviceLVDSLaserModuleNLO :
                 MTBRTCtrlDeviceLVDSLaserModuleLSM
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Initializes a new instance of the <see cref="MTBRTCtrlDeviceLVDSLaserModuleNLO"/> class.
        /// </summary>
        /// <param name="root">The root.</param>
        public MTBRTCtrlDeviceLVDSLaserModuleNLO(MTBCtrlRoot root)
            : base(root)
        {
            // this one is talking to the same LaserInterface program hosting the NLO
            m_ApplicationName = "LaserInterfaceNLO";
            m_ApplicationNameDefine = "LaserInterfaceNLO";
        }
    }
}
