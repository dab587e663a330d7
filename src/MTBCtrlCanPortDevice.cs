namespace ZENLELIO.MTB.MicControl
{
    using System.Reflection;
    using System.Xml;
    using CZCANSRVLib;
    using log4net;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// A device reached through a string port of the CAN server. The configuration names the
    /// device stand-in attached to the port: &lt;StandIn&gt;ClassName&lt;/StandIn&gt;; the port
    /// is named after the device's unique name. Init opens the port.
    /// </summary>
    public class MTBCtrlCanPortDevice : MTBCtrlDevice
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected CZCanPort m_CanPort = new CZCanPort();

        protected int m_CanProcID;

        protected bool m_IsCan29 = true;

        public MTBCtrlCanPortDevice(MTBCtrlRoot root)
            : base(root)
        {
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);

            XmlNode standIn = node["StandIn"];
            if (standIn != null && !m_CanPort.Attach(UniqueName, standIn.InnerText))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"),
                                       MTBExceptionCode.Conf_Errorconfigfile, null, "unknown stand-in \"" + standIn.InnerText + "\"");
            }
        }

        /// <summary>
        /// Opens the port; a device that is not controllable stays unconnected.
        /// </summary>
        public override void Init()
        {
            base.Init();
            if (IsControllableDevice && !Connect())
            {
                log.Error("Cannot open the port of " + UniqueName);
            }
        }

        /// <summary>
        /// Opens the port to the device.
        /// </summary>
        public virtual bool Connect()
        {
            IsConnected = m_CanPort.Open();
            return IsConnected;
        }

        public override void Uninitialize()
        {
            m_CanPort.Close();
            IsConnected = false;
            base.Uninitialize();
        }
    }
}
