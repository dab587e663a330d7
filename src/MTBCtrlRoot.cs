namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using log4net;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Does the host's part: reads a system configuration, creates each device and component by
    /// its class name, runs the start-up sequence (InitFromXML, Init, InitFromHardware,
    /// FinishInitialization), answers the lookups and shuts everything down.
    /// The configuration:
    ///   &lt;System CalibrationDirectory="dir"&gt;
    ///     &lt;Device Class="..." ID="..."&gt; &lt;Component Class="..." ID="..."&gt;...&lt;/Component&gt;
    ///       &lt;Device ...&gt; (a device that the outer one holds) &lt;/Device&gt; &lt;/Device&gt;
    ///   &lt;/System&gt;
    /// A device inside another has the unique name "outer ID.ID", a component "device ID.ID".
    /// </summary>
    public class MTBCtrlRoot : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly List<MTBCtrlDevice> m_Devices = new List<MTBCtrlDevice>();

        private readonly Dictionary<MTBCtrlIdent, XmlNode> m_Nodes = new Dictionary<MTBCtrlIdent, XmlNode>();

        /// <summary>
        /// The directory the calibration files are kept in, from the configuration.
        /// </summary>
        public string CalibrationDirectory { get; private set; }

        public static MTBCtrlRoot Load(string configurationFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(configurationFile);
            MTBCtrlRoot root = new MTBCtrlRoot();
            root.Load(doc, null, Path.GetDirectoryName(Path.GetFullPath(configurationFile)));
            return root;
        }

        /// <summary>
        /// Creates the devices and components of the configuration and hands each its node. An
        /// object of the previous configuration with the same unique name is handed in to compare.
        /// </summary>
        public void Load(XmlDocument configuration, XmlDocument previous, string baseDirectory)
        {
            Dictionary<string, MTBCtrlIdent> previousObjects = new Dictionary<string, MTBCtrlIdent>();
            if (previous != null)
            {
                MTBCtrlRoot previousRoot = new MTBCtrlRoot();
                previousRoot.Load(previous, null, baseDirectory);
                foreach (MTBCtrlIdent ident in previousRoot.m_Nodes.Keys)
                {
                    previousObjects[ident.UniqueName] = ident;
                }
            }

            XmlElement system = configuration.DocumentElement;
            string calibrationDirectory = system.GetAttribute("CalibrationDirectory");
            CalibrationDirectory = Path.Combine(baseDirectory ?? Directory.GetCurrentDirectory(),
                                                calibrationDirectory.Length > 0 ? calibrationDirectory : "Calibration");

            foreach (XmlElement deviceNode in system.SelectNodes("//Device"))
            {
                MTBCtrlDevice device = (MTBCtrlDevice)Create(deviceNode, this);
                XmlElement outer = deviceNode.ParentNode as XmlElement;
                device.UniqueName = outer != null && outer.Name == "Device"
                                    ? outer.GetAttribute("ID") + "." + deviceNode.GetAttribute("ID")
                                    : deviceNode.GetAttribute("ID");
                m_Devices.Add(device);
                m_Nodes.Add(device, deviceNode);
                foreach (XmlElement componentNode in deviceNode.SelectNodes("Component"))
                {
                    MTBCtrlComponent component = (MTBCtrlComponent)Create(componentNode, device);
                    component.UniqueName = deviceNode.GetAttribute("ID") + "." + componentNode.GetAttribute("ID");
                    device.AddComponent(component);
                    m_Nodes.Add(component, componentNode);
                }
            }

            foreach (MTBCtrlIdent ident in m_Nodes.Keys)
            {
                MTBCtrlIdent toCompare;
                previousObjects.TryGetValue(ident.UniqueName, out toCompare);
                ident.InitFromXML(m_Nodes[ident], toCompare);
            }
        }

        /// <summary>
        /// Runs Init, InitFromHardware and FinishInitialization on every device and component, each
        /// step on all of them before the next; a component that Init took out of its device's live
        /// list is not started further. True when every step succeeded everywhere.
        /// </summary>
        public bool Initialize()
        {
            bool ok = true;
            foreach (MTBCtrlIdent ident in AllObjects())
            {
                ident.Init();
            }
            foreach (MTBCtrlIdent ident in AllObjects().Where(IsLive))
            {
                if (!ident.InitFromHardware())
                {
                    log.Warn("InitFromHardware failed: " + ident.UniqueName);
                    ok = false;
                }
            }
            foreach (MTBCtrlIdent ident in AllObjects().Where(IsLive))
            {
                if (!ident.FinishInitialization())
                {
                    log.Warn("FinishInitialization failed: " + ident.UniqueName);
                    ok = false;
                }
            }
            return ok;
        }

        /// <summary>
        /// Uninitializes the components, then the devices, and disposes all of them.
        /// </summary>
        public void Dispose()
        {
            List<MTBCtrlIdent> all = AllObjects().ToList();
            foreach (MTBCtrlIdent ident in all.OfType<MTBCtrlComponent>().Concat<MTBCtrlIdent>(m_Devices))
            {
                ident.Uninitialize();
            }
            foreach (MTBCtrlIdent ident in all)
            {
                ident.Dispose();
            }
            m_Devices.Clear();
            m_Nodes.Clear();
        }

        public int GetDeviceCount()
        {
            return m_Devices.Count;
        }

        public IMTBDevice GetDevice(int index)
        {
            return m_Devices[index];
        }

        public int GetDeviceCountFullConfig()
        {
            return m_Devices.Count;
        }

        public IMTBDevice GetDeviceFullConfig(int index)
        {
            return m_Devices[index];
        }

        /// <summary>
        /// Finds a device by its unique name or ID; null when there is none.
        /// </summary>
        public IMTBDevice GetDeviceFullConfig(string id)
        {
            return m_Devices.FirstOrDefault(d => d.UniqueName == id) ?? m_Devices.FirstOrDefault(d => d.ID == id);
        }

        /// <summary>
        /// Finds a component of any device by its ID; null when there is none.
        /// </summary>
        public IMTBComponent GetComponentFullConfig(string id)
        {
            foreach (MTBCtrlDevice device in m_Devices)
            {
                IMTBComponent component = device.GetComponentFullConfig(id);
                if (component != null)
                {
                    return component;
                }
            }
            return null;
        }

        private static bool IsLive(MTBCtrlIdent ident)
        {
            MTBCtrlComponent component = ident as MTBCtrlComponent;
            return component == null || component.Device.GetComponent(component.ID) == component;
        }

        private IEnumerable<MTBCtrlIdent> AllObjects()
        {
            foreach (MTBCtrlDevice device in m_Devices)
            {
                yield return device;
            }
            foreach (MTBCtrlDevice device in m_Devices)
            {
                foreach (MTBCtrlComponent component in device.FullConfigComponents)
                {
                    yield return component;
                }
            }
        }

        /// <summary>
        /// Creates the object of the class a configuration node names, with the given constructor
        /// arguments.
        /// </summary>
        internal static object Create(XmlElement node, params object[] args)
        {
            string className = node.GetAttribute("Class");
            Type type = FindType(className);
            if (type == null)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"),
                                       MTBExceptionCode.Conf_Errorconfigfile, null, "unknown class \"" + className + "\"");
            }
            return Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                                            null, args, null);
        }

        private static Type FindType(string className)
        {
            foreach (Assembly assembly in new[] { typeof(MTBCtrlRoot).Assembly, typeof(MTBException).Assembly })
            {
                Type type = assembly.GetType(className) ??
                            assembly.GetTypes().FirstOrDefault(t => t.Name == className);
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }
    }
}
