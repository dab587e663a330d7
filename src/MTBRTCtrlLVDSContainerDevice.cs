namespace ZENLELIO.MTB.MicControl
{
    using System.Reflection;
    using System.Xml;
    using log4net;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.Simulation;

    /// <summary>
    /// A device that holds other devices (its slaves: the devices configured inside it), among
    /// them the CAN29 device that carries its firmware. Each slave is handed to InitSlaveDevice
    /// at Init.
    /// </summary>
    public class MTBRTCtrlLVDSContainerDevice : MTBRTCtrlContainerDevice
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected string m_ApplicationName = string.Empty;

        protected string m_ApplicationNameDefine = string.Empty;

        public MTBRTCtrlLVDSContainerDevice(MTBCtrlRoot root)
            : base(root)
        {
        }

        /// <summary>
        /// The CAN29 device among the slaves; null when there is none.
        /// </summary>
        public MTBCtrlCan29Device Can29Device { get; private set; }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            CreateSimulationDevice(node);
        }

        /// <summary>
        /// Hands each slave to InitSlaveDevice; a slave it refuses marks the configuration as changed.
        /// </summary>
        public override void Init()
        {
            base.Init();
            MTBCtrlRoot root = GetRootCtrl();
            for (int i = 0; i < root.GetDeviceCount(); i++)
            {
                MTBCtrlDevice device = (MTBCtrlDevice)root.GetDevice(i);
                if (device.UniqueName == ID + "." + device.ID && !InitSlaveDevice(device))
                {
                    log.Error(UniqueName + ": slave device " + device.UniqueName + " does not fit");
                    ConfigurationHasChanged = true;
                }
            }
        }

        /// <summary>
        /// Takes on a slave device: the first CAN29 device becomes Can29Device, a slave device
        /// learns its container.
        /// </summary>
        protected virtual bool InitSlaveDevice(IMTBDevice device)
        {
            if (Can29Device == null && device is MTBCtrlCan29Device)
            {
                Can29Device = (MTBCtrlCan29Device)device;
            }
            if (device is IMTBRTSlaveDevice)
            {
                ((IMTBRTSlaveDevice)device).ContainerDevice = this;
            }
            return true;
        }

        protected virtual void CreateSimulationDevice(XmlNode node)
        {
        }

        /// <summary>
        /// General information on the device as XML; empty when there is none.
        /// </summary>
        public virtual string GetGeneralInfoXML()
        {
            return string.Empty;
        }

        public override string GetApplicationName()
        {
            return m_ApplicationName;
        }
    }
}
