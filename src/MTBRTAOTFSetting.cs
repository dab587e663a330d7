namespace ZENLELIO.MTB.MicControl
{
    using System.Collections.Generic;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// The setting of one AOTF of a laser module: the AOTF on/off, its intensity (attenuation) and
    /// one setting per channel, in the order of its channels.
    /// </summary>
    public class MTBRTAOTFSetting
    {
        public MTBRTAOTFSetting()
        {
            ChannelSettings = new List<MTBRTLaserLineSetting>();
        }

        public MTBOnOff OnOff { get; set; }

        public double Intensity { get; set; }

        public List<MTBRTLaserLineSetting> ChannelSettings { get; private set; }
    }
}
