/*
 * Runs the base laser-module initialization, then loads or creates AOTF calibration data from the
 * calibration directory. It writes the frequency and power of each calibrated line to the AOTF
 * channel whose laser wavelength matches that line. The IMTBCalibration members forward to the
 * readonly calibration object.
 */
using System;
using System.Linq;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl.Calibration;

namespace ZENLELIO.MTB.MicControl
{
    #region MTBMicControl Implementation

    /// <summary>
	/// Class that encapsulates a laser module
	/// </summary>
	public class MTBRTCtrlLaserModuleRGB : MTBRTCtrlLaserModuleLSM880, IMTBCalibration, IMTBRTLaserModuleRGB
	{
        /// <summary>
        /// Readonly and assigned at construction, so it is never null in the shown code.
        /// </summary>
        private readonly MTBRTAotfCalibration calibrationObject = new MTBRTAotfCalibration();

        public MTBRTCtrlLaserModuleRGB(MTBCtrlDevice device)
            : base(device)
		{
		}

        public bool SendCalibrationToHardware(MTBRTCalibration calibrationData)
        {
            // Only the first list entry is considered. An empty list yields null and returns
            // false, and a null list throws.
            MTBRTCalibrationListAotfLines aotfCalibrationValues = calibrationData.CalibrationList.FirstOrDefault() as MTBRTCalibrationListAotfLines;

            if (aotfCalibrationValues != null)
            {
                // Each AOTF is checked for each calibrated line. The first channel whose
                // wavelength exactly equals the line's wavelength gets frequency, then power.
                // Lines without a matching channel are skipped, and true is returned even when
                // nothing matched.
                foreach (MTBRTCtrlAOTF aotf in AOTFs.Values)
                {
                    foreach (MTBRTCalibrationListAotfLineValue aotfLine in aotfCalibrationValues.Values)
                    {
                        // Laser-Leitung prüfen
                        MTBRTCtrlAOTFChannel channel = aotf.Channels.Values.FirstOrDefault(a => a.AOTFLaserLine != null && a.AOTFLaserLine.Wavelength == aotfLine.WaveLength);
                        if (channel != null)
                        {
                            // set calibration values to AOTF Channel 
                            channel.SetFrequency(aotfLine.Frequency);
                            channel.SetPower(aotfLine.Power);
                        }
                    }
                }
                return true;
            }
            return false;
        }

        public override bool FinishInitialization()
        {
            // Calibration is loaded and sent even if base initialization failed, and the base
            // result is returned whatever happens to the calibration.
            bool ret = base.FinishInitialization();
            string calibFilesDirectory;
            if (MTBRTCalibrationHelper.FindCalibrationFilesDirectory(this, out calibFilesDirectory))
            {
                MTBRTCalibration calibData;
                if (calibrationObject.LoadOrCreateCalibration(calibFilesDirectory, ID, null))
                {
                    if (calibrationObject.GetCalibration(out calibData))
                    {
                        SendCalibrationToHardware(calibData);
                    }
                }
            }

            return ret;
        }

        #region IMTBCalibration Members

        /// <summary>
        /// The calibration members below forward to calibrationObject; GetCalibration and
        /// SetCalibration without a serial number pass an empty string.
        /// </summary>
        public bool IsCalibrated()
        {
            if (calibrationObject == null)
            {
                return false;
            }
            return calibrationObject.IsCalibrated();
        }

        public bool GetCalibration(out MTBRTCalibration calibrationData)
        {
            return GetCalibration(out calibrationData, String.Empty);
        }

        public bool GetCalibration(out MTBRTCalibration calibrationData, string serialNumber)
        {
            if (calibrationObject == null)
            {
                calibrationData = null;
                return false;
            }
            return calibrationObject.GetCalibration(out calibrationData, serialNumber);
        }

        public bool SetCalibration(MTBRTCalibration calibrationData)
        {
            return SetCalibration(calibrationData, string.Empty);
        }

        public bool SetCalibration(MTBRTCalibration calibrationData, string serialNumber)
        {
            if (calibrationObject == null)
            {
                return false;
            }
            return calibrationObject.SetCalibration(calibrationData, serialNumber);
        }

        public bool GenerateStandardCalibrationData(string serialNumber)
        {
            if (calibrationObject == null)
            {
                return false;
            }
            return calibrationObject.GenerateStandardCalibrationData(serialNumber);
        }

        public bool StoreToFile()
        {
            if (calibrationObject == null)
            {
                return false;
            }
            return calibrationObject.StoreToFile();
        }

        public bool ReloadFromFile()
        {
            if (calibrationObject == null)
            {
                return false;
            }
            return calibrationObject.ReloadFromFile();
        }

        public virtual bool ReloadFromHardware()
        {
            if (calibrationObject == null)
            {
                return false;
            }
            return calibrationObject.ReloadFromFile();
        }

        #endregion
    }


    public class MTBRTCtrlLaserModuleV : MTBRTCtrlLaserModuleLSM880, IMTBRTLaserModuleV
	{
        public MTBRTCtrlLaserModuleV(MTBCtrlDevice device)
            : base(device)
		{
		}
	}
	
    #endregion

}
