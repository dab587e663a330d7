namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// The warm-up progress of an NLO laser (a feature of the laser); it can only be read.
    /// </summary>
    public class MTBRTCtrlLaserWarmupProgressNLO : MTBRTCtrlLaserValueNLO, IMTBRTLaserWarmupProgress
    {
        public MTBRTCtrlLaserWarmupProgressNLO(MTBCtrlDevice device)
            : base(device)
        {
        }

        protected override int ReadPosition()
        {
            return Laser.GetWarmupProgress();
        }
    }
}
