namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// The pump power (mW) of a beam of an NLO laser.
    /// </summary>
    public class MTBRTCtrlLaserPumpPowerNLO : MTBRTCtrlLaserValueNLO, IMTBRTLaserPumpPower
    {
        public MTBRTCtrlLaserPumpPowerNLO(MTBCtrlDevice device)
            : base(device)
        {
        }

        protected override int ReadPosition()
        {
            return Laser.GetPumpPowerForBeam(BeamID);
        }

        protected override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            return Laser.SetPumpPowerForBeam(BeamID, position, mode, timeout);
        }
    }
}
