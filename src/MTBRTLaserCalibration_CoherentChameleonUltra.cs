namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Default calibration of a Chameleon without a GDD unit: the pump peak hold wait time (s).
    /// </summary>
    public class MTBRTLaserCalibration_CoherentChameleonUltra : MTBRTLaserCalibration
    {
        protected override void GenerateDefaultCalibrationValues(ref MTBRTCalibrationListUniqueData list)
        {
            base.GenerateDefaultCalibrationValues(ref list);
            list.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue { Key = "PeakHoldWaitTime", Value = "4.0" });
        }
    }
}
