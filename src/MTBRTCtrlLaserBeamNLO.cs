/*
 * Makes a laser beam drive its features, components of the owning device whose IDs the beam keeps
 * in m_FeatureIDs. Starting or stopping monitoring on the beam forwards the client ID to every
 * feature that resolves, SetControllingLaser passes the laser and beam index to features
 * implementing ILaserFeatureNLO, and OnStatusChange sets the beam state. Two methods shrink the
 * feature set by removing components from the device and, in step, their IDs from the list.
 */
namespace ZENLELIO.MTB.MicControl
{
    using System.Reflection;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Implements the MTBRTCtrlLaserBeamNLO
    /// </summary>
    internal class MTBRTCtrlLaserBeamNLO :
                 MTBRTCtrlLaserBeam
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public MTBRTCtrlLaserBeamNLO(MTBCtrlDevice device) : base(device)
        {
        }

        public override bool StartMonitoring(string clientID)
        {
            // Features are started only after the base start succeeds; their own results are not
            // checked, so the method then returns true.
            if (!base.StartMonitoring(clientID))
            {
                return false;
            }

            foreach (string featureID in m_FeatureIDs)
            {
                IMTBComponent feature = m_Device.GetComponentFullConfig(featureID);
                if(feature != null)
                {
                    feature.StartMonitoring(clientID);
                }
            }

            return true;
        }

        public override bool StopMonitoring(string clientID)
        {
            // Same order on stop: a base failure returns false and leaves the features untouched.
            if (!base.StopMonitoring(clientID))
            {
                return false;
            }

            foreach (string featureID in m_FeatureIDs)
            {
                IMTBComponent feature = m_Device.GetComponentFullConfig(featureID);
                if (feature != null)
                {
                    feature.StopMonitoring(clientID);
                }
            }

            return true;
        }

        
        /// <summary>
        /// Set the controlling laser
        /// </summary>
        /// <param name="laser"></param>
        /// <param name="beamID"></param>
        internal void SetControllingLaser(MTBRTCtrlLaserNLO laser, int beamID)
        {
            // A null laser is logged and throws before any feature is updated.
            if (laser == null)
            {
                log.Error("SetControllingLaser() for beam failed: No controlling laser!");
                throw new System.InvalidOperationException("Invalid controlling laser for NLO beam!");
            }

            foreach (string featureID in m_FeatureIDs)
            {
                IMTBComponent feature = m_Device.GetComponentFullConfig(featureID);
                // Features that do not implement ILaserFeatureNLO are skipped.
                if (feature != null && feature is ILaserFeatureNLO)
                {
                    (feature as ILaserFeatureNLO).SetControllingLaser(laser, beamID);
                }
            }
        }

        internal void OnStatusChange(MTBRTLaserStates state)
        {
            SetBeamState(state);
        }

        /// <summary>
        /// Removes the GDD precompensation feature from the device and from the feature list
        /// </summary>
        internal void DeactivateGddPrecompensation()
        {
            IMTBRTLaserGddPrecompensation gddPreCompensation = GetFeature<IMTBRTLaserGddPrecompensation>();
            if (gddPreCompensation != null)
            {
                // Removed from both the device and the ID list so later loops no longer reach it;
                // without such a feature nothing changes.
                m_Device.RemoveComponent(gddPreCompensation.ID);
                m_FeatureIDs.Remove(gddPreCompensation.ID);
            }
        }

        /// <summary>
        /// Initialising for offline mode by removing all features except the wavelength tuner
        /// </summary>
        internal void DeactivateComponentsForOfflineMode()
        {
            System.Collections.Generic.List<string> newFeaturesIDs = new System.Collections.Generic.List<string>();

            IMTBRTLaserWavelengthTuner wavelengthTuner = GetFeature<IMTBRTLaserWavelengthTuner>();
            if (wavelengthTuner != null)
            {
                // keep the wavelengthtuner active. It knows how to handle the offline status! It retrieves default values from the SystemDesign!
                newFeaturesIDs.Add(wavelengthTuner.ID);
                // Taking the tuner's ID out of m_FeatureIDs first keeps the loop below from
                // removing it.
                m_FeatureIDs.Remove(wavelengthTuner.ID);
            }

            // remove the rest
            foreach (var featureID in m_FeatureIDs)
            {
                // Only the device is changed here; the list itself is replaced after the loop.
                m_Device.RemoveComponent(featureID);
            }

            // Afterwards m_FeatureIDs holds just the tuner ID, or nothing if the beam has no
            // tuner.
            m_FeatureIDs = newFeaturesIDs;
        }
    }
}
