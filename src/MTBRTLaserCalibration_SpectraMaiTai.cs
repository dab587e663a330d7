namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Default calibration of a MaiTai without a DeepSee unit: no named values and no GDD curve.
    /// </summary>
    public class MTBRTLaserCalibration_SpectraMaiTai : MTBRTLaserCalibration
    {
    }
}
