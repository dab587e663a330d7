namespace ZENLELIO.MTB.MicControl
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Xml;
    using log4net;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.Simulation;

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

        private static readonly ILog log = LogManager.GetLogger(typeof(MTBCtrlComponent));

        /// <summary>
        /// Set while no command is pending; a command resets it and sets it when it has settled.
        /// </summary>
        protected EventWaitHandle m_SettledEvent = new ManualResetEvent(true);

        /// <summary>
        /// The send modes each command (by its name, "SETPOSITION") is available in.
        /// </summary>
        protected Dictionary<string, MTBCmdSetModes> m_AvailableCmdSetModes = new Dictionary<string, MTBCmdSetModes>();

        /// <summary>
        /// The position a move heads for; int.MinValue while none is pending.
        /// </summary>
        protected int m_TargetPosition = int.MinValue;

        protected int m_Motorization;

        /// <summary>
        /// Where the component stands in the light path: the components that follow it
        /// (&lt;Successor&gt;ID&lt;/Successor&gt; in the configuration).
        /// </summary>
        protected MTBObservationPathNode m_ObservationPathNode = new MTBObservationPathNode();

        public WaitHandle SettledEvent
        {
            get { return m_SettledEvent; }
        }

        public int TargetPosition
        {
            get { return m_TargetPosition; }
        }

        public MTBExceptionCode LastErrorCode { get; set; }

        /// <summary>
        /// The node number of the component on the CAN bus (0 when it has none).
        /// </summary>
        public int CanID { get; protected set; }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            if (node != null)
            {
                foreach (XmlNode successor in node.SelectNodes("Successor"))
                {
                    m_ObservationPathNode.SuccessorIDs.Add(successor.InnerText);
                }
            }
        }

        /// <summary>
        /// Finds the successors in the light path.
        /// </summary>
        public override void Init()
        {
            base.Init();
            m_ObservationPathNode.Successors.Clear();
            foreach (string id in m_ObservationPathNode.SuccessorIDs)
            {
                IMTBComponent successor = m_Device.Root.GetComponentFullConfig(id);
                if (successor != null)
                {
                    m_ObservationPathNode.Successors.Add(successor);
                }
            }
        }

        /// <summary>
        /// Would bind the component to the simulation object of its device; the stand-ins in
        /// stubs/ take the devices' part, so nothing is bound.
        /// </summary>
        protected void InitSimulationComponent(XmlNode node, IMTBSimDevice simulationDevice, string canId, int motorization)
        {
        }

        /// <summary>
        /// Waits until the pending command has settled, unless it was sent asynchronously; false
        /// when it did not settle within the timeout (ms).
        /// </summary>
        protected bool DoSynchronous(MTBCmdSetModes mode, int timeout = Timeout.Infinite)
        {
            return mode == MTBCmdSetModes.Asynchronous || m_SettledEvent.WaitOne(timeout);
        }

        /// <summary>
        /// Reports an error of the component.
        /// </summary>
        protected void OnMTBError(MTBExceptionCode code, string message)
        {
            LastErrorCode = code;
            log.Error(UniqueName + ": " + code + ": " + message);
        }
    }
}
