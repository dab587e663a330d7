namespace ZENLELIO.MTB.MicControl
{
    using System.Globalization;
    using System.Xml;

    /// <summary>
    /// A laser line as an AOTF sees it: the beam it carries, the channel configured for it and the
    /// window of AOTF frequencies that serve it, configured as
    /// &lt;LaserLine BeamID="..." Channel="n" MinFrequency="f" MaxFrequency="f"/&gt;.
    /// </summary>
    public class MTBRTCtrlAOTFLaserLine
    {
        public MTBRTCtrlAOTFLaserLine(MTBRTCtrlAOTF aotf, XmlElement node)
        {
            AOTF = aotf;
            BeamID = node.GetAttribute("BeamID");
            Channel = int.Parse(node.GetAttribute("Channel"), CultureInfo.InvariantCulture);
            MinFrequency = double.Parse(node.GetAttribute("MinFrequency"), CultureInfo.InvariantCulture);
            MaxFrequency = double.Parse(node.GetAttribute("MaxFrequency"), CultureInfo.InvariantCulture);
            CurrentSetting = new MTBRTAOTFLaserLineSetting();
        }

        public MTBRTCtrlAOTF AOTF { get; private set; }

        public string BeamID { get; private set; }

        /// <summary>
        /// The AOTF channel ID configured for this line; 0 for none.
        /// </summary>
        public int Channel { get; private set; }

        public double MinFrequency { get; private set; }

        public double MaxFrequency { get; private set; }

        /// <summary>
        /// The wavelength of the laser beam this line carries.
        /// </summary>
        public double Wavelength { get; set; }

        /// <summary>
        /// The channel this line is allocated to; null when it has none.
        /// </summary>
        public MTBRTCtrlAOTFChannel AOTFChannel { get; set; }

        public MTBRTAOTFLaserLineSetting CurrentSetting { get; private set; }

        /// <summary>
        /// True when a channel driven with this frequency serves this line.
        /// </summary>
        public bool IsMyAOTFFrequency(double frequency)
        {
            return frequency >= MinFrequency && frequency <= MaxFrequency;
        }
    }

    /// <summary>
    /// The allocation of an AOTF laser line: the order (1, 2, ...) in which lines got a channel.
    /// </summary>
    public class MTBRTAOTFLaserLineSetting
    {
        public int AllocationIndex { get; set; }
    }
}
