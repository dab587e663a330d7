namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// A component of a device: it runs the start-up sequence the root calls, reports whether it
    /// is busy, monitored or locked by a client.
    /// </summary>
    public class MTBCtrlComponent : MTBCtrlIdent, IMTBComponent
    {
        protected MTBCtrlDevice m_Device;

        protected bool m_IsCan29 = true;

        protected bool m_UseMonitoringThreads = true;

        private string m_LockingClientID;

        public MTBCtrlComponent(MTBCtrlDevice device)
        {
            m_Device = device;
        }

        public MTBCtrlDevice Device
        {
            get { return m_Device; }
        }

        public bool IsBusy { get; internal set; }

        public bool IsMonitoring { get; private set; }

        public bool IsLocked
        {
            get { return m_LockingClientID != null; }
        }

        public bool IsLockedForOtherClient(string clientID)
        {
            return IsLocked && m_LockingClientID != clientID;
        }

        /// <summary>
        /// Locks the component for one client; false when another client holds it.
        /// </summary>
        public bool Lock(string clientID)
        {
            if (IsLockedForOtherClient(clientID))
            {
                return false;
            }
            m_LockingClientID = clientID;
            return true;
        }

        public bool Unlock(string clientID)
        {
            if (IsLockedForOtherClient(clientID))
            {
                return false;
            }
            m_LockingClientID = null;
            return true;
        }

        /// <summary>
        /// The component becomes readable and writable when its device is.
        /// </summary>
        public override bool InitFromHardware()
        {
            m_Accessibility |= m_Device.Accessibility &
                               (MTBAccessibility.Readable | MTBAccessibility.Writable |
                                MTBAccessibility.Operational | MTBAccessibility.MTBHardwareAvailable);
            return true;
        }

        public virtual bool StartMonitoring(string clientID)
        {
            IsMonitoring = true;
            return true;
        }

        public virtual bool StopMonitoring(string clientID)
        {
            IsMonitoring = false;
            return true;
        }
    }
}
