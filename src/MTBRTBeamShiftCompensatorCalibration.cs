namespace ZENLELIO.MTB.MicControl
{
    using log4net;
    using System;
    using ZENLELIO.MTB.Api;

    /// <summary>
    ///  implements the Beamshift Compensator Calibration
    /// </summary>
    public class MTBRTBeamshiftCompensatorCalibration :
                 MTBRTCalibrationBase
    {
        /// <summary>
        /// Structure version of new defaults and the bound below which ConvertVersion tries to
        /// convert.
        /// </summary>
        private static readonly System.Version LatestVersion = new System.Version(1, 0, 1, 0);

        /// <summary>
        /// this will set the beamshiftvalues to zero
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        protected override bool GenerateDefaultValues(string serialNumber)
        {
            // A null serial number is replaced by an empty string before use.
            string serial = string.Empty;

            if (serialNumber != null)
            {
                serial = serialNumber;
            }

            this.GetCalibrationForSerialNumber(serial);

            base.CurrentCalibration.SerialNumber = serial;
            base.CurrentCalibration.CalibrationInformation = new MTBRTCalibrationInformation();
            base.CurrentCalibration.CalibrationInformation.StructureVersion = LatestVersion.ToString(4);

            MTBRTCalibrationListBeamshift beamshift = new MTBRTCalibrationListBeamshift();
            // Cleared so the single zero entry is the only value.
            beamshift.Values.Clear();
            beamshift.Values.Add(new MTBRTCalibrationListBeamshiftValue { MbsPosition = 1, XSteps = 0, YSteps = 0 });

            // add the other calibration information
            base.CurrentCalibration.CalibrationList = new object[1];
            // Index 0 is the only slot of the calibration list.
            base.CurrentCalibration.CalibrationList[0] = beamshift;

            base.IsInitialized = true;

            return true;
        }


        protected override bool ConvertVersion()
        {
            if (!base.IsInitialized)
            {
                return false;
            }

            // Returns false without conversion when no available calibrations are known.
            if (base.Calibrations.AvailableCalibrations == null)
            {
                return false;
            }

            System.Version current = new System.Version(base.CurrentCalibration.CalibrationInformation.StructureVersion);
            if (current >= LatestVersion)
            {
                return false;
            }

            bool ret = false;
            if (current == new System.Version(1, 0, 0, 0))
            {
                ret = Convert_1_0_0_0(base.CurrentCalibration, LatestVersion);
            }

            return ret;
        }


        #region Convert methods for different versions
        private bool Convert_1_0_0_0(MTBRTCalibration calibrationData, Version newVersion)
        {
            //not existing
            return false;
        }

        #endregion
    }
}
