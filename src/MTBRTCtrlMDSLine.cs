namespace ZENLELIO.MTB.MicControl
{
    using System.Globalization;
    using System.Xml;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControlKernelMDS;

    /// <summary>
    /// One line of an MDS controller: the frequency and power it drives an AOTF channel with.
    /// </summary>
    public class MTBRTCtrlMDSLine
    {
        private readonly MTBRTCtrlMDSController m_Controller;

        private readonly AotfStandIn m_Line;

        internal MTBRTCtrlMDSLine(MTBRTCtrlMDSController controller, XmlElement node)
        {
            m_Controller = controller;
            // A missing or malformed attribute makes the invariant-culture parse throw, which
            // stops the whole controller from being built.
            MDSLineId = int.Parse(node.GetAttribute("MDSLineId"), CultureInfo.InvariantCulture);
            MinFrequency = double.Parse(node.GetAttribute("MinFrequency"), CultureInfo.InvariantCulture);
            MaxFrequency = double.Parse(node.GetAttribute("MaxFrequency"), CultureInfo.InvariantCulture);
            // Must follow the id parse: controller "MDS1" with line id 2 gives the key "MDS1.2".
            m_Line = AotfStandIn.Get(controller.Name + "." + MDSLineId);
        }

        public int MDSLineId { get; private set; }

        public double MinFrequency { get; private set; }

        public double MaxFrequency { get; private set; }

        /// <summary>
        /// A line can be driven once its controller is reached.
        /// </summary>
        public bool IsAvailable
        {
            get { return m_Controller.IsControllable; }
        }

        public double Frequency
        {
            get { return m_Line.Frequency; }
        }

        public double Power
        {
            get { return m_Line.Power; }
        }

        public void SetLine(double frequency, double power, MTBOnOff onOff)
        {
            m_Line.Frequency = frequency;
            m_Line.Power = power;
            m_Line.OnOff = onOff;
        }

        public void SetFrequency(double frequency)
        {
            m_Line.Frequency = frequency;
        }

        /// <summary>
        /// The write is not checked, so the result is true every time.
        /// </summary>
        public bool SetPower(double power)
        {
            m_Line.Power = power;
            return true;
        }
    }
}
