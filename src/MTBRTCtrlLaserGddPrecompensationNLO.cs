namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Implements the GDD precompensation feature of the NLO laser
    /// </summary>
    public class MTBRTCtrlLaserGddPrecompensationNLO :
                 MTBRTCtrlLaserGddPrecompensation, ILaserFeatureNLO
    {
        /// <summary>
        /// the controlling laser
        /// </summary>
        private MTBRTCtrlLaserNLO Laser;

        /// <summary>
        /// The beam ID
        /// </summary>
        private int BeamID = 0;

        private static readonly log4net.ILog log =
           log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Initializes a new instance of the <see cref="MTBRTCtrlLaserGddPrecompensationNLO"/> class.
        /// </summary>
        /// <param name="device">The device.</param>
        public MTBRTCtrlLaserGddPrecompensationNLO(MTBCtrlDevice device) 
            : base(device)
        {
            m_IsCan29 = false;
            Laser = null;
            BeamID = 0;
            // SETPOSITION is limited to the Default send mode.
            m_AvailableCmdSetModes["SETPOSITION"] = MTBCmdSetModes.Default;
        }

        /// <summary>
        /// Set the controlling laser
        /// </summary>
        /// <param name="laser">the laser</param>
        public void SetControllingLaser(IMTBRTLaser laser, int beamID)
        {
            // Only a MTBRTCtrlLaserNLO is accepted, because GDD access uses its beam-specific
            // methods. Accessibility is copied from the laser.
            if ((laser == null) || !(laser is MTBRTCtrlLaserNLO))
            {
                log.Error("SetControllingLaser() for WavelengthTuner failed: No controlling laser!");
                throw new System.InvalidOperationException("Invalid controlling laser for NLO precompensation!");
            }

            Laser = (MTBRTCtrlLaserNLO)laser;
            BeamID = beamID;
            this.m_Accessibility = ((MTBCtrlComponent)laser).Accessibility;
        }

		/// <summary>
		/// If there was some defaultvalue generation, call this
        /// method to set the min.max range.
		/// </summary>
        /// <param name="minPosition"></param>
        /// <param name="maxPosition"></param>
        internal void SetGDDRange(int minPosition, int maxPosition)
        {
            int prevMinADValue = MinPositionADValue;
            int prevMaxADValue = MaxPositionADValue;

            MinPositionADValue = minPosition;
            MaxPositionADValue = maxPosition;

            // The range-changed event fires only when min or max actually changed.
            if (prevMinADValue != minPosition ||
                prevMaxADValue != maxPosition)
            {
                MinPositionADValue = minPosition;
                MaxPositionADValue = maxPosition;
                OnRangeChangedForced(minPosition, maxPosition);
            }
        }

        public override bool FinishInitialization()
        {
            // Without a controlling laser, initialization fails and the base FinishInitialization
            // never runs.
            if (Laser == null)
            {
                log.Error("Initializing precompensation failed: No controlling laser!");
                return false;
            }

            m_Accessibility = Laser.Accessibility;

            return base.FinishInitialization();
        }

        public override void OnTargetPositionChanged(int targetPosition)
        {
            // The target is stored before the base call, so handlers invoked by the base see the
            // new value.
            m_TargetPosition = targetPosition;
            base.OnTargetPositionChanged(targetPosition);
        }

        public override int ReadPosition()
        {
            if (Laser == null)
            {
                log.Error("ReadPosition() for GddPrecompensation failed: No controlling laser!");
                throw new MTBException("Device \"" + Name + "\" : laser is not set yet!", MTBExceptionCode.MTBERR_FAIL);
            }

            return Laser.GetGddPositionForBeam(BeamID);
        }
        
        /// <summary>
        /// Set the position
        /// </summary>
        /// <param name="position">the position</param>
        /// <param name="mode">the mode for cmd send, default = MTBCmdSetModes.Default</param>
        /// <param name="timeout">timeout value</param>
        /// <returns>kernel command answer</returns>
        public override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            if (Laser == null)
            {
                log.Error("SetPositionCmd() for GddPrecompensation failed: No controlling laser!");
                throw new MTBException("Device \"" + Name + "\" : laser is not set yet!", MTBExceptionCode.MTBERR_FAIL);
            }

            // The laser is only told the GDD position if the base command succeeds.
            return base.SetPositionCmd(position, mode, timeout) && 
                   Laser.SetGddPositionForBeam(BeamID, position, mode, timeout);
        }

        /// <summary>
        /// save the actual position
        /// </summary>
        /// <returns>kernelcommand answer</returns>
        public override bool StoreCurrentPosition()
        {
            if (Laser == null)
            {
                log.Error("StoreCurrentPosition() for GddPrecompensation failed: No controlling laser!");
                throw new MTBException("Device \"" + Name + "\" : laser is not set yet!", MTBExceptionCode.MTBERR_FAIL);
            }

            return Laser.StoreCurrentGddPositionForBeam(BeamID);
        }

        /// <summary>
        /// restores the default position table
        /// </summary>
        /// <returns>success</returns>
        public override bool ResetPositionTableToDefault()
        {
            if (Laser == null)
            {
                log.Error("ResetPositionTableToDefault() for GddPrecompensation failed: No controlling laser!");
                throw new MTBException("Device \"" + Name + "\" : laser is not set yet!", MTBExceptionCode.MTBERR_FAIL);
            }

            return Laser.ResetGddPositionTableForBeam(BeamID);
        }
    }
}
