namespace ZENLELIO.MTB.MicControl
{
    using System.Linq;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// The wavelength (nm) of a beam of an NLO laser. Offline, where no device reports one, it is
    /// the wavelength configured for the beam until it is written.
    /// </summary>
    public class MTBRTCtrlLaserWavelengthTunerNLO : MTBRTCtrlLaserValueNLO, IMTBRTLaserWavelengthTuner
    {
        private int? m_OfflineWavelength;

        public MTBRTCtrlLaserWavelengthTunerNLO(MTBCtrlDevice device)
            : base(device)
        {
        }

        public override bool FinishInitialization()
        {
            if (Laser != null && Laser.IsOffline)
            {
                m_OfflineWavelength = (int)Laser.LaserBeams.OfType<MTBRTCtrlLaserBeam>()
                                                .First(beam => beam.GetFeature<MTBRTCtrlLaserWavelengthTunerNLO>() == this).Wavelength;
            }
            return base.FinishInitialization();
        }

        protected override int ReadPosition()
        {
            return m_OfflineWavelength ?? Laser.GetWavelengthForBeam(BeamID);
        }

        protected override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            m_OfflineWavelength = null;
            return Laser.SetWavelengthForBeam(BeamID, position, mode, timeout);
        }

        public bool GetWavelengthLimits(out int minWavelength, out int maxWavelength)
        {
            return Laser.GetWavelengthLimitsForBeam(BeamID, out minWavelength, out maxWavelength);
        }
    }
}
