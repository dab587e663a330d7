namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// The setting of one laser of a laser module: on/off and its shutter. A value counts only
    /// once it is written: writing OnOff sets HasOnOff, writing ShutterIsOpen sets HasShutter.
    /// </summary>
    public class MTBRTLaserSetting
    {
        private MTBOnOff m_OnOff;

        public MTBRTLaserSetting(string id)
        {
            ID = id;
            Shutter = new MTBRTShutterSetting();
        }

        public string ID { get; private set; }

        public bool HasOnOff { get; private set; }

        public MTBOnOff OnOff
        {
            get { return m_OnOff; }
            set
            {
                m_OnOff = value;
                HasOnOff = true;
            }
        }

        public bool HasShutter { get; set; }

        public MTBRTShutterSetting Shutter { get; set; }

        public bool ShutterIsOpen
        {
            get { return Shutter.IsOpen; }
            set
            {
                Shutter.IsOpen = value;
                HasShutter = true;
            }
        }

        public MTBRTLaserSetting Clone()
        {
            MTBRTLaserSetting clone = (MTBRTLaserSetting)MemberwiseClone();
            clone.Shutter = Shutter.Clone();
            return clone;
        }
    }
}
