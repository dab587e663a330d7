namespace ZENLELIO.MTB.MicControl
{
    using System.Xml;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Base of the lasers of an LSM laser module. The configuration may name the on/off switch of
    /// the laser (&lt;OnOffSwitch&gt;unique name&lt;/OnOffSwitch&gt;), which the module hands over.
    /// </summary>
    public class MTBRTCtrlLaserLSM : MTBRTCtrlLaser
    {
        private MTBRTCtrlOnOffSwitch m_OnOffSwitch;

        public MTBRTCtrlLaserLSM(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// The unique name of the laser's on/off switch; null when none is configured.
        /// </summary>
        public string OnOffSwitchName { get; private set; }

        /// <summary>
        /// The laser's on/off switch, handed over by the laser module; the laser can be switched
        /// on and off while it has one.
        /// </summary>
        public MTBRTCtrlOnOffSwitch OnOffSwitch
        {
            get
            {
                return m_OnOffSwitch;
            }
            set
            {
                m_OnOffSwitch = value;
                m_HasOnOff = value != null;
            }
        }

        /// <summary>
        /// The state of the on/off switch; without one, that of the laser base.
        /// </summary>
        public override MTBOnOff GetOnOff()
        {
            return m_OnOffSwitch != null ? m_OnOffSwitch.OnOff : base.GetOnOff();
        }

        /// <summary>
        /// Switches the laser through its on/off switch and tells the clients; false without one.
        /// </summary>
        public override bool InternalSetOnOff(MTBOnOff onOff)
        {
            if (m_OnOffSwitch == null || !m_OnOffSwitch.SetOnOff(onOff))
            {
                return false;
            }
            OnLaserOnOffChangedForced(onOff);
            return true;
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            if (node != null && node["OnOffSwitch"] != null)
            {
                OnOffSwitchName = node["OnOffSwitch"].InnerText;
            }
        }
    }
}
