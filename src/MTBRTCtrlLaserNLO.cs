using System.Collections.Generic;
using log4net;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl.Calibration;

namespace ZENLELIO.MTB.MicControl
{
    partial class MTBRTCtrlLaserNLO : MTBRTCtrlLaserLSM
    {
        /// <summary>
        /// Beam states are keyed by backend ID and guarded by m_LockState.
        /// </summary>
        private Dictionary<int, MTBRTLaserStates> m_BeamStates;	//!< Dict of unique beam IDs to beam states.
        private Dictionary<int, int> m_MapBeamID2Index;			//!< Dict of unique beam IDs to beam indexes within LaserBeams.
        /// <summary>
        /// The values index into m_FeatureIDs, not into LaserBeams.
        /// </summary>
        private Dictionary<int, int> m_MapInternalChanger2Index;	//!< Dict of unique internal changer IDs to changer indexes within m_FeatureIDs.
    }
}
