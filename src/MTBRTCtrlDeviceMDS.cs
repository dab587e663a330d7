namespace ZENLELIO.MTB.MicControl
{
    using System.Xml;

    /// <summary>
    /// The MDS device of a laser module: the synthesizer that drives the AOTF lines. Its lines
    /// are configured as &lt;Line MDSLineId="n" MinFrequency="f" MaxFrequency="f"/&gt;.
    /// </summary>
    public class MTBRTCtrlDeviceMDS : MTBCtrlDevice
    {
        public MTBRTCtrlDeviceMDS(MTBCtrlRoot root)
            : base(root)
        {
        }

        public MTBRTCtrlMDSController Controller { get; private set; }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            Controller = new MTBRTCtrlMDSController(UniqueName, node.SelectNodes("Line"));
        }

        protected override bool InitDeviceFromHardware()
        {
            Controller.InitFromHardware();
            return true;
        }
    }
}
