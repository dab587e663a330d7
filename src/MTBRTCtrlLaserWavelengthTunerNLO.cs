namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// The wavelength (nm) of a beam of an NLO laser.
    /// </summary>
    public class MTBRTCtrlLaserWavelengthTunerNLO : MTBRTCtrlLaserValueNLO, IMTBRTLaserWavelengthTuner
    {
        public MTBRTCtrlLaserWavelengthTunerNLO(MTBCtrlDevice device)
            : base(device)
        {
        }

        protected override int ReadPosition()
        {
            return Laser.GetWavelengthForBeam(BeamID);
        }

        protected override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            return Laser.SetWavelengthForBeam(BeamID, position, mode, timeout);
        }

        public bool GetWavelengthLimits(out int minWavelength, out int maxWavelength)
        {
            return Laser.GetWavelengthLimitsForBeam(BeamID, out minWavelength, out maxWavelength);
        }
    }
}
