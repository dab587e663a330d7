namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using log4net;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MTBRT.Kernel;

    /// <summary>
    /// A device reached over LVDS that runs an embedded application and carries RT-IO objects.
    /// The RT objects its configuration names (element RtObjects, one child per object:
    /// &lt;RtIoSwitch ID=".."/&gt;, &lt;RtIoDac ID=".." MinValue=".." MaxValue=".."/&gt;, ...) are
    /// configured in the electronics and registered with the RT wrapper manager once the device
    /// has been detected.
    /// </summary>
    public class MTBRTCtrlLVDSDevice : MTBCtrlDevice
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected int m_ApplicationVersion;

        protected string m_ApplicationName = string.Empty;

        protected string m_ApplicationNameDefine = string.Empty;

        private readonly List<string> m_ConfigRequests = new List<string>();

        private readonly List<KeyValuePair<string, RtIoPort>> m_RtIoPorts = new List<KeyValuePair<string, RtIoPort>>();

        private readonly List<string> m_Registered = new List<string>();

        public MTBRTCtrlLVDSDevice(MTBCtrlRoot root)
            : base(root)
        {
        }

        /// <summary>
        /// The configuration of the device's RT objects; null when it has none.
        /// </summary>
        public XmlNode RtObjectsNode { get; private set; }

        public MTBRTCtrlRTWrapperManager RTWrapperManager
        {
            get { return MTBRTCtrlRTWrapperManager.Instance; }
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            RtObjectsNode = node["RtObjects"];
        }

        /// <summary>
        /// Asks for an RT object the device needs; it must be among the configured RT objects.
        /// </summary>
        public void AddRtIoObjectConfigRequest(string rtId)
        {
            m_ConfigRequests.Add(rtId);
        }

        /// <summary>
        /// Configures the RT objects of a configuration node in the electronics.
        /// </summary>
        public void AddRtIoObjectsConfigXML(XmlNode rtObjects)
        {
            if (rtObjects == null)
            {
                return;
            }
            foreach (XmlElement element in rtObjects.ChildNodes.OfType<XmlElement>())
            {
                RtIoPort port = RtIoPort.Configure(element.GetAttribute("ID"));
                if (element.HasAttribute("MinValue"))
                {
                    port.MinValue = double.Parse(element.GetAttribute("MinValue"), CultureInfo.InvariantCulture);
                }
                if (element.HasAttribute("MaxValue"))
                {
                    port.MaxValue = double.Parse(element.GetAttribute("MaxValue"), CultureInfo.InvariantCulture);
                }
                if (element.HasAttribute("DetectorType"))
                {
                    port.DetectorType = (MTBRTDetectorGroupType)Enum.Parse(typeof(MTBRTDetectorGroupType),
                                                                          element.GetAttribute("DetectorType"));
                }
                m_RtIoPorts.Add(new KeyValuePair<string, RtIoPort>(element.Name, port));
            }
        }

        /// <summary>
        /// Registers the configured RT objects with the wrapper manager. A requested object that
        /// is not configured is reported.
        /// </summary>
        public void AddRtObjectsToRtWrapperManager()
        {
            foreach (KeyValuePair<string, RtIoPort> port in m_RtIoPorts)
            {
                MTBRTCtrlRTWrapperManager.RtIoObject rtIoObject = MTBRTCtrlRTWrapperManager.Create(port.Key, port.Value);
                if (rtIoObject != null)
                {
                    RTWrapperManager.Add(rtIoObject);
                    m_Registered.Add(rtIoObject.ID);
                }
            }
            foreach (string rtId in m_ConfigRequests.Where(r => !m_Registered.Contains(r)))
            {
                log.Error(UniqueName + ": the requested RT object " + rtId + " is not configured");
            }
        }

        /// <summary>
        /// Raised before the device is detected.
        /// </summary>
        public virtual void OnHardwareTreePrepareEvent(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Raised when the device has been detected: registers its RT objects unless the
        /// hardware does not fit the configuration.
        /// </summary>
        public virtual void OnDeviceDetectionDoneEvent(object sender, EventArgs e)
        {
            if (!ConfigurationHasChanged)
            {
                AddRtIoObjectsConfigXML(RtObjectsNode);
                AddRtObjectsToRtWrapperManager();
            }
        }

        /// <summary>
        /// Detects the device, between the hardware-tree and detection-done events.
        /// </summary>
        public override bool InitFromHardware()
        {
            OnHardwareTreePrepareEvent(this, EventArgs.Empty);
            bool result = base.InitFromHardware();
            OnDeviceDetectionDoneEvent(this, EventArgs.Empty);
            return result;
        }

        protected override bool InitDeviceFromHardware()
        {
            return !ConfigurationHasChanged;
        }

        public override string GetApplicationName()
        {
            return m_ApplicationName;
        }

        public override string GetApplicationVersion()
        {
            return m_ApplicationVersion.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Takes the device's RT objects out of the wrapper manager.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            foreach (string rtId in m_Registered)
            {
                RTWrapperManager.Remove(rtId);
            }
            m_Registered.Clear();
            base.Dispose(disposing);
        }
    }
}
