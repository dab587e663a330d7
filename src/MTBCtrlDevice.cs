namespace ZENLELIO.MTB.MicControl
{
    using System.Collections.Generic;
    using System.Linq;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.Simulation;

    /// <summary>
    /// A device of the configuration: it holds its components and answers their lookups. The full
    /// configuration keeps every configured component; a removed one leaves only the live list.
    /// </summary>
    public class MTBCtrlDevice : MTBCtrlIdent, IMTBDevice
    {
        private readonly MTBCtrlRoot m_Root;

        private readonly List<MTBCtrlComponent> m_FullConfig = new List<MTBCtrlComponent>();

        private readonly List<MTBCtrlComponent> m_Components = new List<MTBCtrlComponent>();

        public MTBCtrlDevice(MTBCtrlRoot root)
        {
            m_Root = root;
        }

        public MTBCtrlRoot Root
        {
            get { return m_Root; }
        }

        public MTBCtrlRoot GetRootCtrl()
        {
            return m_Root;
        }

        public MTBCtrlRoot GetRoot()
        {
            return m_Root;
        }

        internal void AddComponent(MTBCtrlComponent component)
        {
            m_FullConfig.Add(component);
            m_Components.Add(component);
        }

        internal IList<MTBCtrlComponent> FullConfigComponents
        {
            get { return m_FullConfig; }
        }

        public int GetComponentCount()
        {
            return m_Components.Count;
        }

        public IMTBComponent GetComponent(int index)
        {
            return m_Components[index];
        }

        public IMTBComponent GetComponent(string id)
        {
            return m_Components.FirstOrDefault(c => c.ID == id);
        }

        public int GetComponentCountFullConfig()
        {
            return m_FullConfig.Count;
        }

        public IMTBComponent GetComponentFullConfig(int index)
        {
            return m_FullConfig[index];
        }

        public IMTBComponent GetComponentFullConfig(string id)
        {
            return m_FullConfig.FirstOrDefault(c => c.ID == id);
        }

        /// <summary>
        /// Takes a component out of the live list; the full configuration keeps it.
        /// </summary>
        public void RemoveComponent(string id)
        {
            m_Components.RemoveAll(c => c.ID == id);
        }

        /// <summary>
        /// Marks a component busy (Busy, ToBeBusy, SettlingStarted) or idle (NotBusy, SettlingStopped).
        /// </summary>
        public void UpdateComponentIsBusy(string componentId, BusyState state)
        {
            MTBCtrlComponent component = m_FullConfig.FirstOrDefault(c => c.ID == componentId);
            if (component != null)
            {
                component.IsBusy = state == BusyState.Busy || state == BusyState.ToBeBusy ||
                                   state == BusyState.SettlingStarted;
            }
        }

        /// <summary>
        /// Reads the device from the hardware; on success it becomes readable and writable.
        /// </summary>
        public override bool InitFromHardware()
        {
            if (!InitDeviceFromHardware())
            {
                return false;
            }
            m_Accessibility |= MTBAccessibility.Readable | MTBAccessibility.Writable |
                               MTBAccessibility.Operational | MTBAccessibility.MTBHardwareAvailable;
            return true;
        }

        protected virtual bool InitDeviceFromHardware()
        {
            return true;
        }

        /// <summary>
        /// True while the link to the device is open.
        /// </summary>
        public bool IsConnected { get; protected set; }

        /// <summary>
        /// False for a device that must not be driven.
        /// </summary>
        public virtual bool IsControllableDevice
        {
            get { return true; }
        }

        /// <summary>
        /// The type that simulates this device class; none by default.
        /// </summary>
        public virtual System.Type GetSimulationDeviceType(string sClassName)
        {
            return null;
        }

        /// <summary>
        /// Sends a string to the device; a device without a string link sends nothing.
        /// </summary>
        public virtual bool Send(string message)
        {
            return false;
        }

        /// <summary>
        /// Sends a string to the device and reads its answer; a device without a string link
        /// sends nothing.
        /// </summary>
        public virtual bool SendRead(string message, out string answer)
        {
            answer = string.Empty;
            return false;
        }

        /// <summary>
        /// Identity of the device's embedded software; empty when not available.
        /// </summary>
        public virtual string GetApplicationName() { return string.Empty; }

        public virtual string GetApplicationVersion() { return string.Empty; }

        public virtual string GetApplicationDate() { return string.Empty; }

        public virtual string GetBIOSName() { return string.Empty; }

        public virtual string GetBIOSVersion() { return string.Empty; }

        public virtual string GetBIOSDate() { return string.Empty; }

        /// <summary>
        /// CPU type of the device (subBus false) or of the device on its servo CAN (subBus true).
        /// </summary>
        public virtual string GetCPUType(bool subBus) { return string.Empty; }

        public virtual string GetSerialNumber() { return string.Empty; }

        /// <summary>
        /// The device for simulation; null unless a subclass creates one.
        /// </summary>
        public virtual IMTBSimDevice SimulationDevice
        {
            get { return null; }
        }
    }
}
