namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Reflection;
    using System.Xml;
    using log4net;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// An on/off switch that moves a CAN29 relais (IoSwitch, the component named by CanMtbId) to
    /// its on or off position. When it gets its relais it boots: the laser is switched off.
    /// Configuration: &lt;OnOffSwitch Class="..." ID="..."&gt;&lt;CanMtbId&gt;relais ID&lt;/CanMtbId&gt;&lt;/OnOffSwitch&gt;
    /// </summary>
    public class MTBRTCtrlCanOnOffSwitch : MTBRTCtrlOnOffSwitch
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected MTBCtrlChanger m_IoSwitch;

        /// <summary>
        /// When the switch was last moved (UTC).
        /// </summary>
        protected DateTime m_LastSetTime;

        public MTBRTCtrlCanOnOffSwitch()
        {
            OffPosition = 1;
            OnPosition = 2;
        }

        protected int OffPosition { get; set; }

        protected int OnPosition { get; set; }

        /// <summary>
        /// The ID of the relais component.
        /// </summary>
        public string CanMtbId { get; private set; }

        /// <summary>
        /// The relais; setting the first one boots the switch.
        /// </summary>
        public MTBCtrlChanger IoSwitch
        {
            get
            {
                return m_IoSwitch;
            }
            set
            {
                bool boot = m_IoSwitch == null && value != null;
                m_IoSwitch = value;
                if (boot)
                {
                    OnBoot();
                }
            }
        }

        /// <summary>
        /// On when the relais is at the on position.
        /// </summary>
        public override MTBOnOff OnOff
        {
            get { return m_IoSwitch != null && m_IoSwitch.GetPosition() == OnPosition ? MTBOnOff.On : MTBOnOff.Off; }
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            CanMtbId = node["CanMtbId"] != null ? node["CanMtbId"].InnerText : null;
        }

        /// <summary>
        /// Moves the relais to the on or off position; false without a relais.
        /// </summary>
        public override bool SetOnOff(MTBOnOff onOff)
        {
            if (m_IoSwitch == null)
            {
                log.Error(UniqueName + ".SetOnOff: no relais");
                return false;
            }
            bool result = m_IoSwitch.SetPosition((short)(onOff == MTBOnOff.On ? OnPosition : OffPosition), MTBCmdSetModes.Default);
            m_LastSetTime = DateTime.UtcNow;
            return result;
        }

        /// <summary>
        /// Boot: the laser starts switched off.
        /// </summary>
        protected virtual void OnBoot()
        {
            SetOnOff(MTBOnOff.Off);
        }
    }
}
