using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl.Calibration;

namespace ZENLELIO.MTB.MicControl
{
    #region MTBMicControl Implementation

    /// <summary>
    /// This class represents the whole LSM880 scanner including all sub components like detectors and scan modules.
    /// </summary>
    public class MTBRTCtrlLSM880ImagingDevice : MTBCtrlComponent, IMTBRTLSM880
    {
        #region Constructor

        /// <summary>
        /// This device is set up to run without the CAN29 protocol and without monitoring threads.
        /// </summary>
        public MTBRTCtrlLSM880ImagingDevice(MTBCtrlDevice device)
            : base(device)
        {
            m_IsCan29 = false;
            m_UseMonitoringThreads = false;
        }

        #endregion Constructor
    }
    #endregion MTBMicControl Implementation
}
