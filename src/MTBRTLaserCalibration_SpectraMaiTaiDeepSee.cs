namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Default calibration of a MaiTai with a DeepSee unit: the GDD idle time (s) and a GDD curve
    /// for beam 0 in the unit's motor position (the laser's units, not hundredths).
    /// </summary>
    public class MTBRTLaserCalibration_SpectraMaiTaiDeepSee : MTBRTLaserCalibration
    {
        protected override void GenerateDefaultCalibrationValues(ref MTBRTCalibrationListUniqueData list)
        {
            base.GenerateDefaultCalibrationValues(ref list);
            list.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue { Key = "GDDIdleTime", Value = "1.0" });
        }

        /// <summary>
        /// Wavelength (nm) and DeepSee motor position, in ascending wavelength.
        /// </summary>
        protected override void GenerateDefaultGDDCurve(int beamID, ref MTBRTCalibrationListSimpleInOut list)
        {
            base.GenerateDefaultGDDCurve(beamID, ref list);
            list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(690, 20));
            list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(800, 40));
            list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(900, 55));
            list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(1040, 70));
            list.RecalculateMinMax();
        }

        protected override bool NeedGDDPositionsForBeam(int beamID)
        {
            return beamID == 0;
        }
    }
}
