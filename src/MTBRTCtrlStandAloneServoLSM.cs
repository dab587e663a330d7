namespace ZENLELIO.MTB.MicControl
{
    using System.Reflection;
    using log4net;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.StandIns;

    /// <summary>
    /// A servo of the LSM on the servo CAN: it moves its motor to a raw position, tells the new
    /// target before the move (so that a watcher can stop it) and sets SettledEvent when the motor
    /// is there.
    /// </summary>
    public class MTBRTCtrlStandAloneServoLSM : MTBCtrlContinual
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The servo motor; known from InitFromHardware on.
        /// </summary>
        protected ServoMotorStandIn m_Motor;

        public MTBRTCtrlStandAloneServoLSM(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// Finds the motor, refuses one that is not motorized and makes the reference run of one
        /// that has not made it.
        /// </summary>
        public override bool InitFromHardware()
        {
            if (!base.InitFromHardware())
            {
                return false;
            }
            m_Motor = ServoMotorStandIn.Get(UniqueName);
            if (!CheckMotorization(m_Motor.Status))
            {
                log.Error(UniqueName + ": the servo is not motorized");
                return false;
            }
            return m_Motor.IsInitialized || InitCmd(true);
        }

        /// <summary>
        /// True when the status word of the motor says it is motorized.
        /// </summary>
        protected virtual bool CheckMotorization(ushort stat)
        {
            return (stat & ServoMotorStandIn.Motorized) != 0;
        }

        public override int ReadPosition()
        {
            if (m_Motor != null)
            {
                m_Position = m_Motor.Position;
            }
            return m_Position;
        }

        /// <summary>
        /// Moves to a position within the range. The move is not made when the new target is
        /// stopped while it is told (collision watch).
        /// </summary>
        public override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            if (!base.SetPositionCmd(position, mode, timeout) || m_Motor == null)
            {
                return false;
            }

            m_SettledEvent.Reset();
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Busy);
            OnTargetPositionChanged(position);
            if (m_TargetPosition != position)
            {
                return false;
            }
            m_Motor.MoveTo(position);
            Settled();
            return DoSynchronous(mode, timeout);
        }

        /// <summary>
        /// The motor stops where it is; a pending target is dropped.
        /// </summary>
        public bool StopCmd(bool wait)
        {
            Settled();
            return true;
        }

        public bool GetIsInitialized(out bool initialized)
        {
            initialized = m_Motor != null && m_Motor.IsInitialized;
            return m_Motor != null;
        }

        /// <summary>
        /// The reference run of the motor.
        /// </summary>
        public bool InitCmd(bool wait)
        {
            if (m_Motor == null)
            {
                return false;
            }
            m_Motor.Initialize();
            return true;
        }

        private void Settled()
        {
            m_TargetPosition = int.MinValue;
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.NotBusy);
            m_SettledEvent.Set();
        }
    }
}
