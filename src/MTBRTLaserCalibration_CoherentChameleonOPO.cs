/*
 * Extends the base default calibration values with one extra unique-data entry, "CommandDelay" set
 * to the string "20", added after the base defaults.
 */
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	public class MTBRTLaserCalibration_CoherentChameleonOPO : MTBRTLaserCalibration
	{
		protected override void GenerateDefaultCalibrationValues(ref MTBRTCalibrationListUniqueData list)
		{
			base.GenerateDefaultCalibrationValues(ref list);
			list.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue { Key = "CommandDelay", Value = "20" });
		}
	}
}
