namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Globalization;
    using System.Reflection;
    using log4net;
    using ZENLELIO.MTB.MicControlKernelCan29;

    /// <summary>
    /// A device on the CAN29 bus: its node answers descriptor reads and its firmware identity, and
    /// holds the units (changers, relais, DACs) of the stand-alone components it carries. The node
    /// is addressed by the device's unique name.
    /// </summary>
    public class MTBCtrlCan29Device : MTBCtrlDevice
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string m_ApplicationName = string.Empty;

        private string m_ApplicationVersion = string.Empty;

        private string m_ApplicationDate = string.Empty;

        private string m_BIOSName = string.Empty;

        private string m_BIOSVersion = string.Empty;

        private string m_BIOSDate = string.Empty;

        private string m_CPUType = string.Empty;

        private string m_SubBusCPUType = string.Empty;

        private string m_SerialNumber = string.Empty;

        public MTBCtrlCan29Device(MTBCtrlRoot root)
            : base(root)
        {
        }

        /// <summary>
        /// The node of this device on the bus.
        /// </summary>
        public Can29Node Node
        {
            get { return Can29Node.Get(UniqueName); }
        }

        /// <summary>
        /// Reads a descriptor of the node (subBus false) or of the device on its servo CAN, and
        /// converts it to the type asked for; null when the node has no such descriptor.
        /// </summary>
        public object ReadDescriptorCmd(bool subBus, int unit, int number, Type type)
        {
            string value = Node.ReadDescriptor(subBus, unit, number);
            if (value == null)
            {
                log.Warn(UniqueName + ": no descriptor " + unit + "/" + number);
                return null;
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the firmware identity of the node; the getters answer from what was read.
        /// </summary>
        protected override bool InitDeviceFromHardware()
        {
            Can29Node node = Node;
            m_ApplicationName = node.ApplicationName ?? string.Empty;
            m_ApplicationVersion = node.ApplicationVersion ?? string.Empty;
            m_ApplicationDate = node.ApplicationDate ?? string.Empty;
            m_BIOSName = node.BIOSName ?? string.Empty;
            m_BIOSVersion = node.BIOSVersion ?? string.Empty;
            m_BIOSDate = node.BIOSDate ?? string.Empty;
            m_CPUType = node.CPUType ?? string.Empty;
            m_SubBusCPUType = node.SubBusCPUType ?? string.Empty;
            m_SerialNumber = node.SerialNumber ?? string.Empty;
            return !ConfigurationHasChanged;
        }

        public override string GetApplicationName()
        {
            return m_ApplicationName;
        }

        public override string GetApplicationVersion()
        {
            return m_ApplicationVersion;
        }

        public override string GetApplicationDate()
        {
            return m_ApplicationDate;
        }

        public override string GetBIOSName()
        {
            return m_BIOSName;
        }

        public override string GetBIOSVersion()
        {
            return m_BIOSVersion;
        }

        public override string GetBIOSDate()
        {
            return m_BIOSDate;
        }

        public override string GetCPUType(bool subBus)
        {
            return subBus ? m_SubBusCPUType : m_CPUType;
        }

        public override string GetSerialNumber()
        {
            return m_SerialNumber;
        }
    }
}
