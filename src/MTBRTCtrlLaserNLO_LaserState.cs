namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    public abstract partial class MTBRTCtrlLaserNLO
    {
        /// <summary>
        /// The state of the laser as last reported, with the bits that persist (version mismatch).
        /// </summary>
        public MTBRTLaserStates LaserState
        {
            get
            {
                lock (m_LockState)
                {
                    return m_LaserState;
                }
            }
        }
    }
}
