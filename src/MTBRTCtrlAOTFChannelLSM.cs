namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// A channel of an LSM's AOTF. Its AOTF allocates it to a laser line (MTBRTCtrlAOTFLsmMds), so
    /// the pairing by index made at start-up is released when the channel finishes initializing.
    /// </summary>
    public class MTBRTCtrlAOTFChannelLSM : MTBRTCtrlAOTFChannel
    {
        public MTBRTCtrlAOTFChannelLSM(MTBRTCtrlLaserModule laserModule)
            : base(laserModule)
        {
        }

        public override bool FinishInitialization()
        {
            if (m_AOTFLaserLine != null && m_AOTFLaserLine.AOTFChannel == this)
            {
                m_AOTFLaserLine.AOTFChannel = null;
            }
            ResetAOTFLaserLine();
            return base.FinishInitialization();
        }
    }
}
