namespace ZENLELIO.MTB.MicControl
{
    using System.Reflection;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Implements the MTBRTCtrlLaserBeamOnOffNLO class.
    /// </summary>
    public class MTBRTCtrlLaserBeamOnOffNLO : MTBRTCtrlChangerNLO, IMTBRTLaserBeamOnOff, ILaserFeatureNLO
    {
        private int BeamID = 0;

        private static readonly log4net.ILog log = 
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Initializes a new instance of the <see cref="MTBRTCtrlLaserBeamOnOffNLO"/> class.
        /// </summary>
        /// <param name="device">The device.</param>
        public MTBRTCtrlLaserBeamOnOffNLO(MTBCtrlDevice device) 
            : base(device)
        {
            Laser = null;
        }


        /// <summary>
        /// Initializes this feature with the controlling laser
        /// </summary>
        /// <param name="laser">the laser</param>
        public void SetControllingLaser(IMTBRTLaser laser, int beamID)
        {
            SetControllingLaser(laser);
            BeamID = beamID;
        }

        /// <summary>
        /// Read the actual position.
        /// </summary>
        /// <returns>the actual position</returns>
        public override int ReadPosition()
        {
            if (Laser == null)
            {
                log.Error("ReadPosition() for beam on/off failed: No controlling laser!");
                throw new MTBException("Device \"" + Name + "\" : laser is not set yet!", MTBExceptionCode.MTBERR_FAIL);
            }

            int position = base.ReadPosition();

            if (-1 != position)
            {
                return position;
            }
            
            // The base position is used unless it is -1. Otherwise the laser's 0-based on/off
            // value is shifted by MinPosition; for example, 1 with MinPosition 1 gives 2.
            return Laser.GetOnOffForBeam(BeamID) + MinPosition;
        }


        /// <summary>
        /// sets the position with an immediate command (SPX)
        /// </summary>
        /// <param name="position"> </param>
        /// <param name="mode"> </param>
        /// <param name="timeout"> </param>
        /// <returns>A boolean value</returns>
        protected override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            if (Laser == null)
            {
                log.Error("ReadPosition() for beam on/off failed: No controlling laser!");
                throw new MTBException("Device \"" + Name + "\" : laser is not set yet!", MTBExceptionCode.MTBERR_FAIL);
            }

            // The laser is called only if the base command succeeds, and the position is converted
            // back to a 0-based value.
            return base.SetPositionCmd(position, mode, timeout) &&
                   Laser.SetOnOffForBeam(BeamID, position - MinPosition, mode, timeout);
        }
    }
}
