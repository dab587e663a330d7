namespace ZENLELIO.MTB.MicControl
{
    using System.Reflection;
    using log4net;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Base of the NLO laser features that hold one value of a beam or laser (wavelength, output
    /// and pump power, warm-up progress): the host reads and sets it through the controlling
    /// laser, which reports the current, settled and target values.
    /// </summary>
    public abstract class MTBRTCtrlLaserValueNLO : MTBCtrlComponent, IMTBRTLaserFeature, ILaserFeatureNLO
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The controlling laser.
        /// </summary>
        protected MTBRTCtrlLaserNLO Laser;

        /// <summary>
        /// The beam ID the laser gave.
        /// </summary>
        protected int BeamID;

        protected MTBRTCtrlLaserValueNLO(MTBCtrlDevice device)
            : base(device)
        {
        }

        public event MTBRTPositionChangedHandler PositionChangedEvent;

        public event MTBRTPositionChangedHandler PositionSettledEvent;

        public event MTBRTPositionChangedHandler TargetPositionChangedEvent;

        /// <summary>
        /// Takes the controlling laser, which must be an NLO laser, and the beam ID it gave.
        /// </summary>
        public void SetControllingLaser(IMTBRTLaser laser, int beamID)
        {
            if (!(laser is MTBRTCtrlLaserNLO))
            {
                log.Error("SetControllingLaser() for " + GetType().Name + " failed: No controlling laser!");
                throw new System.InvalidOperationException("Invalid controlling laser for " + GetType().Name + "!");
            }
            Laser = (MTBRTCtrlLaserNLO)laser;
            BeamID = beamID;
        }

        public int GetPosition()
        {
            CheckLaser();
            return ReadPosition();
        }

        public bool SetPosition(int position, MTBCmdSetModes mode, int timeout)
        {
            CheckLaser();
            return SetPositionCmd(position, mode, timeout);
        }

        /// <summary>
        /// Reads the value through the laser.
        /// </summary>
        protected abstract int ReadPosition();

        /// <summary>
        /// Sets the value through the laser; a value that can only be read refuses.
        /// </summary>
        protected virtual bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            return false;
        }

        internal void UpdatePosition(int position)
        {
            Raise(PositionChangedEvent, position);
        }

        internal void UpdateSettled(int position)
        {
            Raise(PositionSettledEvent, position);
        }

        internal void OnTargetPositionChanged(int position)
        {
            m_TargetPosition = position;
            Raise(TargetPositionChangedEvent, position);
        }

        private void CheckLaser()
        {
            if (Laser == null)
            {
                throw new MTBException("Device \"" + Name + "\" : laser is not set yet!", MTBExceptionCode.MTBERR_FAIL);
            }
        }

        private void Raise(MTBRTPositionChangedHandler handler, int position)
        {
            if (handler != null)
            {
                handler(this, position);
            }
        }
    }
}
