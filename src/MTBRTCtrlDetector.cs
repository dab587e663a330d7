namespace ZENLELIO.MTB.MicControl
{
    using System.Globalization;
    using System.Xml;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.StandIns;

    /// <summary>
    /// One detector channel on an input channel of the detector electronics (&lt;InputChannel&gt;):
    /// it sends its null offset, gain correction, digital gain and digital offset to it. A meta
    /// detector sets its corrections from its calibration and hands it its digital gain factors.
    /// </summary>
    public class MTBRTCtrlDetector : MTBCtrlComponent, IMTBRTDetector
    {
        /// <summary>
        /// The digital gain factor of the lambda mode, set by the meta detector.
        /// </summary>
        internal double m_LambdaModeDigitalGainFactor = 1.0;

        /// <summary>
        /// The digital gain factor of the channel mode, set by the meta detector.
        /// </summary>
        internal double m_ChannelModeDigitalGainFactor = 1.0;

        private int m_InputChannelNo;

        private double m_NullOffset;

        private double m_GainCorrection = 1.0;

        public MTBRTCtrlDetector(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// The null offset; a new one is sent to the electronics.
        /// </summary>
        public double NullOffset
        {
            get
            {
                return m_NullOffset;
            }
            set
            {
                m_NullOffset = value;
                Electronics.NullOffset = value;
            }
        }

        /// <summary>
        /// The gain correction; a new one is sent to the electronics.
        /// </summary>
        public double GainCorrection
        {
            get
            {
                return m_GainCorrection;
            }
            set
            {
                m_GainCorrection = value;
                Electronics.GainCorrection = value;
            }
        }

        private DetectorStandIn Electronics
        {
            get { return DetectorStandIn.Get(UniqueName); }
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            if (node != null && node["InputChannel"] != null)
            {
                m_InputChannelNo = int.Parse(node["InputChannel"].InnerText, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Takes the values the electronics holds.
        /// </summary>
        public override bool InitFromHardware()
        {
            m_NullOffset = Electronics.NullOffset;
            m_GainCorrection = Electronics.GainCorrection;
            return base.InitFromHardware();
        }

        public int GetInputChannelNo()
        {
            return m_InputChannelNo;
        }

        /// <summary>
        /// Sends the digital gain as the user interface gives it.
        /// </summary>
        public void SetDigitalGainFromGui(double gain)
        {
            Electronics.DigitalGain = gain;
        }

        /// <summary>
        /// Sends the digital offset values as the user interface gives them.
        /// </summary>
        public void SetDigitalOffsetFromGui(double offset1, double offset2, double offset3, double offset4)
        {
            Electronics.DigitalOffset = new[] { offset1, offset2, offset3, offset4 };
        }
    }
}
