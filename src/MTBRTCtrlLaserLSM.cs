namespace ZENLELIO.MTB.MicControl
{
    using System.Xml;

    /// <summary>
    /// Base of the lasers of an LSM laser module. The configuration may name the on/off switch of
    /// the laser (&lt;OnOffSwitch&gt;unique name&lt;/OnOffSwitch&gt;), which the module hands over.
    /// </summary>
    public class MTBRTCtrlLaserLSM : MTBRTCtrlLaser
    {
        public MTBRTCtrlLaserLSM(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// The unique name of the laser's on/off switch; null when none is configured.
        /// </summary>
        public string OnOffSwitchName { get; private set; }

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
