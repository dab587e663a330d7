/*
 * Supplies this calibration's defaults. It appends a fixed table of fourteen in/out pairs to the
 * GDD curve after the base defaults, and it requires GDD positions only for beam 0.
 */
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	public class MTBRTLaserCalibration_CoherentChameleonDiscovery : MTBRTLaserCalibration
	{
		/// <summary>
		/// Erzeugt standard GDD Werte
		/// </summary>
		/// <param name="list">Liste der GDD Werte</param>
		protected override void GenerateDefaultGDDCurve(int beamID, ref MTBRTCalibrationListSimpleInOut list)
		{
			// The base defaults are filled in first, so the pairs below are appended after
			// whatever the base method put in the list.
			base.GenerateDefaultGDDCurve(beamID, ref list);

			// The pairs run in ascending order of their first value, from 680 to 1300, and their
			// second values range from 1000 to 5000.
			list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(680, 1000));
			list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(700, 1000));
			list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(750, 1000));
			list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(800, 1000));
			list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(850, 3000));
			list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(900, 5000));
			list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(950, 2000));
			list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(1000, 2000));
			list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(1080, 1000));
			list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(1100, 1000));
			list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(1150, 3000));
			list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(1200, 4000));
			list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(1250, 1000));
			list.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(1300, 1000));
			// This runs once, after every pair has been added, so the recalculation sees the whole
			// list.
			list.RecalculateMinMax();
		}

		protected override bool NeedGDDPositionsForBeam(int beamID)
		{
			return beamID == 0;
		}
	}
}
