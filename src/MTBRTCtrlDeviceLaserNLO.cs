/*
 * Represents a laser device that configuration can mark offline: InitFromXML reads the OfflineMode
 * element before base parsing and flags a configuration change when it differs from the compared
 * instance, and an offline device reports itself as not controllable. Hardware setup is left to
 * the parent laser module, so InitDeviceFromHardware only returns true.
 */
namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Implements the MTBRTCtrlDeviceLaserNLO for the LSM880
    /// </summary>
    internal class MTBRTCtrlDeviceLaserNLO :
                 MTBRTCtrlDeviceSimpleString, IMTBRTSlaveDevice
    {
        /// <summary>
        /// False by default; only InitFromXML sets it.
        /// </summary>
        public bool IsOffline { get; private set; }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public MTBRTCtrlDeviceLaserNLO(MTBCtrlRoot root)
            : base(root)
        {
            IsOffline = false;
        }

        // Parses the current device from the XML-file
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            if (node == null)
            {
                return;
            }

            if (log.IsDebugEnabled)
            {
                log.Debug("InitFromXML - MTBRTCtrlDeviceLaserNLO");
            }

            try
            {
                bool offline = false;
                XmlNode currentNode = node["OfflineMode"];
                // A missing element or text other than "true"/"false" leaves IsOffline unchanged.
                if (currentNode != null && Boolean.TryParse(currentNode.InnerText, out offline))
                {
                    IsOffline = offline;
                }
            }
            catch (Exception e)
            {
                // Any exception while reading is rethrown as an MTBException naming this device.
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"),
                                       MTBExceptionCode.MTBERR_EXCEPT, e, new object[] {
                                                                            "NLO Laser Device \"" +
                                                                            Name + "\"" });
            }

            base.InitFromXML(node, toCompare);

            MTBRTCtrlDeviceLaserNLO laserNLO = null;
            if (toCompare != null)
            {
                // The cast throws if toCompare is not of this type.
                laserNLO = (MTBRTCtrlDeviceLaserNLO)toCompare;
            }

            if(laserNLO != null)
            {
                // Only a differing offline flag is checked here; an already set change flag stays
                // set.
                if(!ConfigurationHasChanged && IsOffline != laserNLO.IsOffline)
                {
                    ConfigurationHasChanged = true;
                }
            }

        }

        public override System.Type GetSimulationDeviceType(string sClassName)
        {
            // Builds an assembly-qualified name for the class in the MTBRTSimulation assembly,
            // using the entry assembly's version; GetType with true throws if the type cannot be
            // loaded.
            string fullClass = string.Format("{0},MTBRTSimulation , Version={1}, Culture=neutral, PublicKeyToken=39820acb30580488",
                                           sClassName,
                                           System.Reflection.Assembly.GetEntryAssembly().GetName().Version);
            return System.Type.GetType(fullClass, true);
        }

        public override bool IsControllableDevice
        {
            get
            {
                // Offline overrides whatever the base reports.
                if(IsOffline)
                {
                    return false;
                }
                return base.IsControllableDevice;
            }
        }

        protected override bool InitDeviceFromHardware()
        {
            // do nothing here, the subdevices are initialized by the parent laser module
            return true;
        }

        public MTBRTCtrlContainerDevice ContainerDevice
        {
            get; set;
        }
    }
}
