namespace ZENLELIO.MTB.MicControl
{
    using System.Linq;
    using System.Xml;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControlKernelMDS;

    /// <summary>
    /// The controller of an MDS device: its lines and the mode they are driven in.
    /// </summary>
    public class MTBRTCtrlMDSController
    {
        private readonly string m_Name;

        public MTBRTCtrlMDSController(string name, XmlNodeList lineNodes)
        {
            m_Name = name;
            Channels = lineNodes.Cast<XmlElement>().Select(n => new MTBRTCtrlMDSLine(this, n)).ToArray();
        }

        public MTBRTCtrlMDSLine[] Channels { get; private set; }

        /// <summary>
        /// True once the controller has been reached.
        /// </summary>
        public bool IsControllable { get; private set; }

        internal string Name
        {
            get { return m_Name; }
        }

        internal void InitFromHardware()
        {
            IsControllable = true;
        }

        public void SetControlMode(MTBAOTFControlMode mode)
        {
            AotfStandIn.Get(m_Name).ControlMode = mode;
        }
    }
}
