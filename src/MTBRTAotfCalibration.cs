namespace ZENLELIO.MTB.MicControl
{
    using System;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Implements the calibration for an AOTF
    /// </summary>
    public class MTBRTAotfCalibration : MTBRTCalibrationBase
    {
        private static readonly System.Version LatestVersion = new System.Version(1, 0, 1, 0);

        /// <summary>
        /// get the Calibration for the actual serial number
        /// </summary>
        /// <param name="serialNumber">the serial number</param>
        /// <returns>true on success</returns>
        protected override bool GenerateDefaultValues(string serialNumber)
        {
            string serial = string.Empty;

            if (serialNumber != null)
            {
                serial = serialNumber;
            }
            // Runs before the assignments below, which then overwrite the serial number,
            // information and list of CurrentCalibration.
            this.GetCalibrationForSerialNumber(serialNumber);

            base.CurrentCalibration.SerialNumber = serial;
            base.CurrentCalibration.CalibrationInformation = new MTBRTCalibrationInformation();
            base.CurrentCalibration.CalibrationInformation.StructureVersion = LatestVersion.ToString(4);

            var aotfLines = new MTBRTCalibrationListAotfLines();
            // Cleared first so the list holds exactly the two entries added next.
            aotfLines.Values.Clear();
            aotfLines.Values.Add(new MTBRTCalibrationListAotfLineValue { WaveLength = 488, Frequency = 200, Power = 20 });
            aotfLines.Values.Add(new MTBRTCalibrationListAotfLineValue { WaveLength = 405, Frequency = 210, Power = 22 });

            base.CurrentCalibration.CalibrationList = new object[1];
            base.CurrentCalibration.CalibrationList[0] = aotfLines;

            base.IsInitialized = true;

            return true;
        }

        protected override bool ConvertVersion()
        {
            if (!base.IsInitialized)
            {
                return false;
            }

            // No available calibrations means no conversion and a false result.
            if (base.Calibrations.AvailableCalibrations == null)
            {
                // looks like a file with written calibration!!
                return false;
            }

            System.Version actual = new System.Version(base.CurrentCalibration.CalibrationInformation.StructureVersion);
            if (actual >= LatestVersion)
            {
                return false; //no convertion
            }

            bool ret = false;
            if (actual == new System.Version(1, 0, 0, 0))
            {
                MTBRTCalibration calibration = base.CurrentCalibration;
                ret = Convert_1_0_0_0(ref calibration, LatestVersion);
            }
            return ret;
        }


        #region Convert methods for different versions
        /// <summary>
        /// Leaves the data as it is and reports true.
        /// </summary>
        private bool Convert_1_0_0_0(ref MTBRTCalibration calibrationData, Version newVersion)
        {
            //no convert necessary
            return true;
        }

        #endregion
    }
}
