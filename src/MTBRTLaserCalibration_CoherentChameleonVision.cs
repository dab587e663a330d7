namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Default calibration of a Chameleon with a GDD unit: a GDD curve for beam 0 over its tuning
    /// range, the GDD idle time and the pump peak hold wait time (s).
    /// </summary>
    public class MTBRTLaserCalibration_CoherentChameleonVision : MTBRTLaserCalibration
    {
        protected override void GenerateDefaultCalibrationValues(ref MTBRTCalibrationListUniqueData list)
        {
            base.GenerateDefaultCalibrationValues(ref list);
            list.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue { Key = "GDDIdleTime", Value = "5.0" });
            list.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue { Key = "PeakHoldWaitTime", Value = "4.0" });
        }

        /// <summary>
        /// Wavelength (nm) and GDD position, in ascending wavelength.
        /// </summary>
        protected override void GenerateDefaultGDDCurve(int beamID, ref MTBRTCalibrationListSimpleInOut list)
        {
            base.GenerateDefaultGDDCurve(beamID, ref list);
            list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(680, 9000));
            list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(800, 6000));
            list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(950, 3000));
            list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(1080, 1000));
            list.RecalculateMinMax();
        }

        protected override bool NeedGDDPositionsForBeam(int beamID)
        {
            return beamID == 0;
        }
    }
}
