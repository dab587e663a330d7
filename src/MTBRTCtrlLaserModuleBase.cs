namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Xml;
    using log4net;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// A laser module (the class MTBRTCtrlLaserModule; its file is named apart from
    /// MTBRTCtrlLaserModule.cs, which holds the RGB and V modules). It holds the lasers and laser
    /// lines of its device, its AOTFs, the on/off switches of its lasers and its main shutter,
    /// configured as
    /// &lt;MainShutter&gt;ID&lt;/MainShutter&gt;
    /// &lt;OnOffSwitches&gt;&lt;OnOffSwitch Class="..." ID="..."/&gt;...&lt;/OnOffSwitches&gt;
    /// &lt;AOTF Class="..." ID="..."&gt;...&lt;/AOTF&gt;...
    /// Settings are queued and applied one after another by an executer thread: each is merged
    /// into the current setting and executed; the module stays busy and its SettledEvent reset
    /// until the derived class says a setting has settled. SetSetting, SwitchAllLinesOff and the
    /// interactive sequence check access and locks first.
    /// </summary>
    public abstract class MTBRTCtrlLaserModule : MTBCtrlComponent
    {
        public static readonly TraceSwitch TraceSwitch = new TraceSwitch("MTBRTCtrlLaserModule", "Laser module");

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected SortedList<string, MTBRTCtrlLaserLine> m_CtrlLaserLines = new SortedList<string, MTBRTCtrlLaserLine>();

        protected SortedList<int, MTBRTCtrlAOTF> m_CtrlAOTFs = new SortedList<int, MTBRTCtrlAOTF>();

        protected MTBRTCtrlInternalShutter m_MainShutter;

        /// <summary>
        /// The setting last applied; its shutter settings are those of the shutters.
        /// </summary>
        protected MTBRTLaserModuleSetting m_CurrentSetting;

        /// <summary>
        /// True while an interactive sequence runs; direct commands are refused meanwhile.
        /// </summary>
        protected bool m_InRealtimeMode;

        private readonly SortedList<int, MTBRTCtrlOnOffSwitch> m_LaserOnOffSwitches = new SortedList<int, MTBRTCtrlOnOffSwitch>();

        private readonly Queue<QueuedSetting> m_Queue = new Queue<QueuedSetting>();

        private readonly object m_SettingLock = new object();

        private IMTBRTLaser[] m_Lasers = new IMTBRTLaser[0];

        private string m_MainShutterID;

        private Thread m_ExecuterThread;

        private bool m_StopExecuter;

        protected MTBRTCtrlLaserModule(MTBCtrlDevice device)
            : base(device)
        {
        }

        public SortedList<int, MTBRTCtrlAOTF> AOTFs
        {
            get { return m_CtrlAOTFs; }
        }

        public IMTBRTLaser[] Lasers
        {
            get { return m_Lasers; }
        }

        public int NumberOfLasers
        {
            get { return m_Lasers.Length; }
        }

        public SortedList<int, MTBRTCtrlOnOffSwitch> LaserOnOffSwitches
        {
            get { return m_LaserOnOffSwitches; }
        }

        public MTBRTCtrlInternalShutter MainShutter
        {
            get { return m_MainShutter; }
        }

        public bool HasMainShutter
        {
            get { return m_MainShutter != null; }
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_MainShutterID = node["MainShutter"] != null ? node["MainShutter"].InnerText : null;
            foreach (XmlElement switchNode in node.SelectNodes("OnOffSwitches/OnOffSwitch"))
            {
                MTBRTCtrlOnOffSwitch onOffSwitch = (MTBRTCtrlOnOffSwitch)MTBCtrlRoot.Create(switchNode);
                onOffSwitch.InitFromXML(switchNode, null);
                m_LaserOnOffSwitches.Add(m_LaserOnOffSwitches.Count, onOffSwitch);
            }
            foreach (XmlElement aotfNode in node.SelectNodes("AOTF"))
            {
                MTBRTCtrlAOTF aotf = (MTBRTCtrlAOTF)MTBCtrlRoot.Create(aotfNode, this);
                aotf.InitFromXML(aotfNode, null);
                m_CtrlAOTFs.Add(m_CtrlAOTFs.Count, aotf);
            }
        }

        /// <summary>
        /// Takes the laser lines and the main shutter from the module's device, the lasers from it
        /// and from the devices it holds (a laser on its own port device).
        /// </summary>
        public override void Init()
        {
            base.Init();
            List<IMTBComponent> components = Components(m_Device).ToList();
            MTBCtrlRoot root = m_Device.Root;
            m_Lasers = components.Concat(Enumerable.Range(0, root.GetDeviceCount()).Select(i => (MTBCtrlDevice)root.GetDevice(i))
                                                   .Where(d => d.UniqueName == m_Device.ID + "." + d.ID).SelectMany(Components))
                                 .OfType<MTBRTCtrlLaser>().Cast<IMTBRTLaser>().ToArray();
            foreach (MTBRTCtrlLaserLine line in components.OfType<MTBRTCtrlLaserLine>())
            {
                m_CtrlLaserLines.Add(line.ID, line);
            }
            m_MainShutter = components.OfType<MTBRTCtrlInternalShutter>().FirstOrDefault(s => s.ID == m_MainShutterID);
            foreach (MTBRTCtrlAOTF aotf in m_CtrlAOTFs.Values)
            {
                aotf.Init();
            }
        }

        /// <summary>
        /// Lets the AOTFs allocate their channels, takes the current setting and starts the
        /// executer thread.
        /// </summary>
        public override bool FinishInitialization()
        {
            bool ok = true;
            foreach (MTBRTCtrlAOTF aotf in m_CtrlAOTFs.Values)
            {
                ok &= aotf.FinishInitialization();
            }
            m_CurrentSetting = CreateCurrentSetting();
            m_StopExecuter = false;
            m_ExecuterThread = new Thread(ExecuterThread) { IsBackground = true, Name = "LaserModule " + ID };
            m_ExecuterThread.Start();
            return ok;
        }

        protected override void Dispose(bool disposing)
        {
            foreach (MTBRTCtrlAOTF aotf in m_CtrlAOTFs.Values)
            {
                aotf.Uninitialize();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A copy of the setting last applied.
        /// </summary>
        public IMTBRTLaserModuleSetting GetCurrentSetting()
        {
            lock (m_SettingLock)
            {
                return m_CurrentSetting.Clone();
            }
        }

        /// <summary>
        /// Applies a laser module setting or a laser setting (MTBRTLaserSetting). Default and
        /// Direct wait until it is executed (timeout in ms, -1 for no limit) and return whether it
        /// was; the other modes return once it is queued.
        /// </summary>
        public bool SetSetting(object setting, string clientID, MTBCmdSetModes mode, int timeout)
        {
            CheckAccess(clientID);
            if (m_InRealtimeMode)
            {
                return false;
            }
            return QueueCommand(setting, mode, timeout);
        }

        public bool SwitchAllLinesOff(string clientID, MTBCmdSetModes mode, int timeout)
        {
            CheckAccess(clientID);
            if (m_InRealtimeMode)
            {
                return false;
            }
            return SwitchAllLinesOffCmd(mode, timeout);
        }

        /// <summary>
        /// Queues the settings one after another; until StopInteractiveSequence, direct commands
        /// are refused.
        /// </summary>
        public bool StartInteractiveSequence(IMTBRTLaserModuleSetting[] laserModuleSettings, string clientID)
        {
            CheckAccess(clientID);
            m_InRealtimeMode = true;
            return StartInteractiveSequenceCmd(laserModuleSettings);
        }

        public void StopInteractiveSequence(string clientID)
        {
            CheckAccess(clientID);
            m_InRealtimeMode = false;
        }

        /// <summary>
        /// Hands a setting to the executer thread. QueueInteractive and Asynchronous return once it
        /// is queued, the other modes when it is executed or the timeout (ms, -1 none) passed.
        /// False when the executer does not run.
        /// </summary>
        protected bool QueueCommand(object setting, MTBCmdSetModes mode, int timeout)
        {
            QueuedSetting queued = new QueuedSetting(setting);
            lock (m_Queue)
            {
                if (m_ExecuterThread == null || m_StopExecuter)
                {
                    return false;
                }
                m_Device.UpdateComponentIsBusy(ID, BusyState.ToBeBusy);
                m_SettledEvent.Reset();
                m_Queue.Enqueue(queued);
                Monitor.PulseAll(m_Queue);
            }
            if (mode == MTBCmdSetModes.QueueInteractive || mode == MTBCmdSetModes.Asynchronous)
            {
                return true;
            }
            return queued.Done.WaitOne(timeout) && queued.Result;
        }

        /// <summary>
        /// Ends the executer thread after the setting it executes; queued settings are dropped.
        /// </summary>
        protected void StopExecuterThread()
        {
            Thread thread;
            lock (m_Queue)
            {
                m_StopExecuter = true;
                foreach (QueuedSetting queued in m_Queue)
                {
                    queued.Done.Set();
                }
                m_Queue.Clear();
                Monitor.PulseAll(m_Queue);
                thread = m_ExecuterThread;
                m_ExecuterThread = null;
            }
            if (thread != null)
            {
                thread.Join();
            }
        }

        private void ExecuterThread()
        {
            while (true)
            {
                QueuedSetting queued;
                lock (m_Queue)
                {
                    while (m_Queue.Count == 0 && !m_StopExecuter)
                    {
                        Monitor.Wait(m_Queue);
                    }
                    if (m_StopExecuter)
                    {
                        return;
                    }
                    queued = m_Queue.Dequeue();
                }

                bool settled = false;
                lock (m_SettingLock)
                {
                    try
                    {
                        MTBRTLaserModuleSetting merged;
                        queued.Result = ValidateAndMergeSetting(m_CurrentSetting, queued.Setting, out merged) && ExecuteSetting(merged);
                        if (queued.Result)
                        {
                            settled = WaitSettingSettled(merged);
                        }
                        else
                        {
                            ResyncLineSettings(m_CurrentSetting);
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Laser module " + ID + ": setting failed", e);
                    }
                }
                m_Device.UpdateComponentIsBusy(ID, settled ? BusyState.SettlingStopped : BusyState.Busy);
                if (settled)
                {
                    m_SettledEvent.Set();
                }
                queued.Done.Set();
            }
        }

        /// <summary>
        /// The state after start-up: the lines that have an AOTF channel off at intensity 0, no
        /// laser to switch, the shutters as they are, each AOTF on at full intensity with the settings of the lines on its channels.
        /// </summary>
        private MTBRTLaserModuleSetting CreateCurrentSetting()
        {
            MTBRTLaserModuleSetting setting = new MTBRTLaserModuleSetting();
            foreach (MTBRTCtrlLaserLine line in m_CtrlLaserLines.Values.Where(l => l.IsActive))
            {
                setting.LineSettings.Add(line.ID, new MTBRTLaserLineSetting());
            }
            foreach (MTBRTCtrlLaser laser in m_Lasers.Cast<MTBRTCtrlLaser>())
            {
                MTBRTLaserSetting laserSetting = new MTBRTLaserSetting(laser.ID) { HasShutter = laser.HasShutter };
                if (laser.HasShutter)
                {
                    laserSetting.Shutter = laser.LaserShutter.CreateDefaultSetting();
                }
                setting.LaserSettings.Add(laser.ID, laserSetting);
            }
            setting.HasMainShutter = HasMainShutter;
            if (HasMainShutter)
            {
                setting.MainShutter = m_MainShutter.CreateDefaultSetting();
            }
            foreach (MTBRTCtrlAOTF aotf in m_CtrlAOTFs.Values)
            {
                MTBRTAOTFSetting aotfSetting = new MTBRTAOTFSetting { OnOff = MTBOnOff.On, Intensity = 100 };
                foreach (MTBRTCtrlAOTFChannel channel in aotf.Channels.Values)
                {
                    string lineID = m_CtrlLaserLines.Where(l => l.Value.IsActive && l.Value.AOTFLaserLine.AOTFChannel == channel)
                                                    .Select(l => l.Key).FirstOrDefault();
                    aotfSetting.ChannelSettings.Add(lineID != null ? setting.LineSettings[lineID] : new MTBRTLaserLineSetting());
                }
                setting.AOTFSettings.Add(aotfSetting);
            }
            return setting;
        }

        private static IEnumerable<IMTBComponent> Components(MTBCtrlDevice device)
        {
            return Enumerable.Range(0, device.GetComponentCount()).Select(device.GetComponent);
        }

        /// <summary>
        /// Throws when the module is not operational or locked by another client (any lock when
        /// clientID is empty).
        /// </summary>
        private void CheckAccess(string clientID)
        {
            if ((Accessibility & MTBAccessibility.Operational) == 0)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBExceptionCode.AccessDenied);
            }
            if (string.IsNullOrEmpty(clientID) ? IsLocked : IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString(string.IsNullOrEmpty(clientID) ? "errLocked" : "errWrongLockingID"),
                                       string.IsNullOrEmpty(clientID) ? MTBExceptionCode.Locked : MTBExceptionCode.WrongLockingID);
            }
        }

        protected abstract bool ValidateAndMergeSetting(MTBRTLaserModuleSetting startSetting, object laserModuleSetting, out MTBRTLaserModuleSetting mergedSetting);

        protected abstract bool ExecuteSetting(MTBRTLaserModuleSetting targetSetting);

        /// <summary>
        /// True when the module counts as settled in the setting just executed.
        /// </summary>
        protected abstract bool WaitSettingSettled(MTBRTLaserModuleSetting targetSetting);

        /// <summary>
        /// Brings the line settings in line with the hardware after a setting failed.
        /// </summary>
        protected abstract void ResyncLineSettings(MTBRTLaserModuleSetting laserModuleSetting);

        protected abstract bool StartInteractiveSequenceCmd(IMTBRTLaserModuleSetting[] laserModuleSettings);

        protected abstract bool SwitchAllLinesOffCmd(MTBCmdSetModes mode, int timeout);

        public abstract MTBRTValidationResult Validate(IMTBRTLaserModuleSetting laserModuleSetting);

        public abstract MTBRTValidationResult Validate(IMTBRTLaserModuleSetting[] laserModuleSettings);

        public abstract MTBRTValidationResult GetResultingSetting(IMTBRTLaserModuleSetting laserModuleSetting, out IMTBRTLaserModuleSetting resultingSetting);

        public abstract MTBRTValidationResult GetResultingSetting(IMTBRTLaserModuleSetting startSetting, IMTBRTLaserModuleSetting laserModuleSetting, out IMTBRTLaserModuleSetting resultingSetting);

        public abstract MTBRTValidationResult GetRealtimeSettings(IMTBRTLaserModuleSetting[] laserModuleSettings, out object startSetting, out string[] realtimeSettings);

        public abstract MTBRTValidationResult GetRealtimeSettings(IList laserModuleSettingsList, out object startSetting, out IList realtimeSettingsList);

        public abstract bool SetLineOnOff(MTBRTCtrlLaserLine line, string clientID, MTBOnOff onOff, MTBCmdSetModes mode, int timeout);

        public abstract bool SetLinePosition(MTBRTCtrlLaserLine line, string clientID, double position, string unit, MTBCmdSetModes mode, int timeout);

        public abstract bool SetLaserOnOff(MTBRTCtrlLaser laser, string clientID, MTBOnOff onOff, MTBCmdSetModes mode, int timeout);

        public abstract bool SetLaserShutterState(MTBRTCtrlLaser laser, string clientID, bool open, MTBCmdSetModes mode, int timeout);

        public abstract bool SetMainShutterState(string clientID, bool open, MTBCmdSetModes mode, int timeout);

        public abstract bool ReadAndSetLinearisationFromHardware();

        /// <summary>
        /// A setting in the queue, with the event set when it is executed.
        /// </summary>
        private class QueuedSetting
        {
            public QueuedSetting(object setting)
            {
                Setting = setting;
                Done = new ManualResetEvent(false);
            }

            public object Setting { get; private set; }

            public ManualResetEvent Done { get; private set; }

            public bool Result { get; set; }
        }
    }
}
