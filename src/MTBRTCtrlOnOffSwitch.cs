namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Switches a laser on and off. A laser module creates its switches from its configuration
    /// (&lt;OnOffSwitch Class="..." ID="..."/&gt;); the lasers name theirs by unique name. This
    /// plain switch has no hardware and keeps its state itself.
    /// </summary>
    public class MTBRTCtrlOnOffSwitch : MTBCtrlIdent
    {
        private MTBOnOff m_OnOff = MTBOnOff.Off;

        public virtual MTBOnOff OnOff
        {
            get { return m_OnOff; }
        }

        public virtual bool SetOnOff(MTBOnOff onOff)
        {
            m_OnOff = onOff;
            return true;
        }
    }
}
