namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// The output power (mW) of a beam of an NLO laser.
    /// </summary>
    public class MTBRTCtrlLaserOutputPowerNLO : MTBRTCtrlLaserValueNLO, IMTBRTLaserOutputPower
    {
        public MTBRTCtrlLaserOutputPowerNLO(MTBCtrlDevice device)
            : base(device)
        {
        }

        protected override int ReadPosition()
        {
            return Laser.GetOutputPowerForBeam(BeamID);
        }

        protected override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            return Laser.SetOutputPowerForBeam(BeamID, position, mode, timeout);
        }
    }
}
