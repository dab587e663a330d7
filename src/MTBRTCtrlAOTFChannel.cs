namespace ZENLELIO.MTB.MicControl
{
    using System.Globalization;
    using System.Xml;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControlKernelMDS;

    /// <summary>
    /// A channel of an AOTF: it drives the laser line bound to it with a frequency and power
    /// (the wavelength it lets through) and an on/off and intensity. Configured as
    /// &lt;Channel Class="..." ID="..."&gt;&lt;AOTFChannelId&gt;n&lt;/AOTFChannelId&gt;&lt;/Channel&gt;.
    /// The commands go to the channel's electronics under its unique name (laser module device.ID).
    /// </summary>
    public class MTBRTCtrlAOTFChannel : MTBCtrlIdent
    {
        protected double m_Frequency;

        protected double m_Power;

        protected double m_MinFrequency;

        protected double m_MaxFrequency;

        protected MTBRTCtrlAOTFLaserLine m_AOTFLaserLine;

        public MTBRTCtrlAOTFChannel(MTBRTCtrlLaserModule laserModule)
        {
            LaserModule = laserModule;
        }

        public MTBRTCtrlLaserModule LaserModule { get; private set; }

        public int AOTFChannelId { get; private set; }

        public MTBRTCtrlAOTFLaserLine AOTFLaserLine
        {
            get { return m_AOTFLaserLine; }
            set { m_AOTFLaserLine = value; }
        }

        public double Frequency
        {
            get { return m_Frequency; }
        }

        private AotfStandIn Electronics
        {
            get { return AotfStandIn.Get(UniqueName); }
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            UniqueName = LaserModule.Device.UniqueName + "." + ID;
            AOTFChannelId = int.Parse(node["AOTFChannelId"].InnerText, CultureInfo.InvariantCulture);
        }

        public bool SetOnOff(MTBOnOff onOff)
        {
            return SetOnOffCmd(onOff);
        }

        public bool SetIntensity(double intensity)
        {
            return SetIntensityCmd(intensity);
        }

        public bool SetFrequency(double frequency)
        {
            return SetFrequencyCmd(frequency);
        }

        public bool SetPower(double power)
        {
            return SetPowerCmd(power);
        }

        /// <summary>
        /// Binds a laser line to this channel and drives it with the given on/off and intensity.
        /// The caller binds the line to the channel.
        /// </summary>
        public void SetAOTFLaserLine(MTBRTCtrlAOTFLaserLine laserLine, MTBOnOff onOff, double intensity)
        {
            m_AOTFLaserLine = laserLine;
            SetOnOffCmd(onOff);
            SetIntensityCmd(intensity);
        }

        /// <summary>
        /// Switches the channel off and lets go of its laser line (the caller unbinds the line).
        /// </summary>
        public virtual void ResetAOTFLaserLine()
        {
            SetOnOffCmd(MTBOnOff.Off);
            m_AOTFLaserLine = null;
        }

        protected virtual bool SetOnOffCmd(MTBOnOff onOff)
        {
            Electronics.OnOff = onOff;
            return true;
        }

        protected virtual bool SetIntensityCmd(double intensity)
        {
            Electronics.Intensity = intensity;
            return true;
        }

        protected virtual bool SetFrequencyCmd(double frequency, double power)
        {
            return SetFrequencyCmd(frequency) && SetPowerCmd(power);
        }

        protected virtual bool SetFrequencyCmd(double frequency)
        {
            Electronics.Frequency = frequency;
            m_Frequency = frequency;
            return true;
        }

        protected virtual bool SetPowerCmd(double power)
        {
            Electronics.Power = power;
            m_Power = power;
            return true;
        }
    }
}
