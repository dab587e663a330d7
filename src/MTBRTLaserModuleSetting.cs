namespace ZENLELIO.MTB.MicControl
{
    using System.Collections.Generic;
    using System.Linq;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// A setting of a laser module: its lines by ID, its lasers by ID, the main shutter and each
    /// AOTF. The channel settings of an AOTF setting are the line settings of the lines bound to
    /// those channels (the same objects), so what is written to a line shows in its channel.
    /// </summary>
    public class MTBRTLaserModuleSetting : IMTBRTLaserModuleSetting
    {
        public MTBRTLaserModuleSetting()
        {
            LineSettings = new SortedList<string, MTBRTLaserLineSetting>();
            LaserSettings = new SortedList<string, MTBRTLaserSetting>();
            AOTFSettings = new List<MTBRTAOTFSetting>();
            MainShutter = new MTBRTShutterSetting();
        }

        public SortedList<string, MTBRTLaserLineSetting> LineSettings { get; private set; }

        public SortedList<string, MTBRTLaserSetting> LaserSettings { get; private set; }

        public List<MTBRTAOTFSetting> AOTFSettings { get; private set; }

        public bool HasMainShutter { get; set; }

        public MTBRTShutterSetting MainShutter { get; set; }

        public bool GetLineIntensity(string lineID, out double intensity)
        {
            MTBRTLaserLineSetting line;
            bool found = LineSettings.TryGetValue(lineID, out line);
            intensity = found ? line.Intensity : 0;
            return found;
        }

        public bool GetLineOnOff(string lineID, out MTBOnOff onOff)
        {
            MTBRTLaserLineSetting line;
            bool found = LineSettings.TryGetValue(lineID, out line);
            onOff = found ? line.OnOff : MTBOnOff.Off;
            return found;
        }

        public bool SetLineIntensity(string lineID, double intensity)
        {
            MTBRTLaserLineSetting line;
            if (!LineSettings.TryGetValue(lineID, out line))
            {
                return false;
            }
            line.Intensity = intensity;
            return true;
        }

        public bool SetLineOnOff(string lineID, MTBOnOff onOff)
        {
            MTBRTLaserLineSetting line;
            if (!LineSettings.TryGetValue(lineID, out line))
            {
                return false;
            }
            line.OnOff = onOff;
            return true;
        }

        /// <summary>
        /// A deep copy; its channel settings are its own copies of the line settings.
        /// </summary>
        public IMTBRTLaserModuleSetting Clone()
        {
            MTBRTLaserModuleSetting clone = new MTBRTLaserModuleSetting();
            Dictionary<MTBRTLaserLineSetting, MTBRTLaserLineSetting> copies = new Dictionary<MTBRTLaserLineSetting, MTBRTLaserLineSetting>();
            foreach (KeyValuePair<string, MTBRTLaserLineSetting> line in LineSettings)
            {
                copies[line.Value] = line.Value.Clone();
                clone.LineSettings.Add(line.Key, copies[line.Value]);
            }
            foreach (KeyValuePair<string, MTBRTLaserSetting> laser in LaserSettings)
            {
                clone.LaserSettings.Add(laser.Key, laser.Value.Clone());
            }
            foreach (MTBRTAOTFSetting aotf in AOTFSettings)
            {
                MTBRTAOTFSetting aotfClone = new MTBRTAOTFSetting { OnOff = aotf.OnOff, Intensity = aotf.Intensity };
                aotfClone.ChannelSettings.AddRange(aotf.ChannelSettings.Select(c => copies.ContainsKey(c) ? copies[c] : c.Clone()));
                clone.AOTFSettings.Add(aotfClone);
            }
            clone.HasMainShutter = HasMainShutter;
            clone.MainShutter = MainShutter.Clone();
            return clone;
        }
    }

    /// <summary>
    /// On/off and intensity of one laser line (or of an AOTF channel).
    /// </summary>
    public class MTBRTLaserLineSetting
    {
        public MTBOnOff OnOff { get; set; }

        public double Intensity { get; set; }

        public MTBRTLaserLineSetting Clone()
        {
            return (MTBRTLaserLineSetting)MemberwiseClone();
        }
    }

    /// <summary>
    /// Whether a shutter is (to be) open.
    /// </summary>
    public class MTBRTShutterSetting
    {
        public bool IsOpen { get; set; }

        public MTBRTShutterSetting Clone()
        {
            return (MTBRTShutterSetting)MemberwiseClone();
        }
    }
}
