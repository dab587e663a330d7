namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Collections.Generic;
    using ZENLELIO.MTB.Api;

    /// <summary>
    ///  implements the Airyscan Zoom Mag Calibration.
    ///  Conversion from Focal distance to zoom magnification and vice versa
    /// </summary>
    public class MTBRTAiryscanZoomMagCalibration : MTBRTCalibrationBase
    {
        private static readonly System.Version LatestVersion = new System.Version(1, 0, 1, 0);

        /// <summary>
        /// this will set the Calibration to default
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        protected override bool GenerateDefaultValues(string serialNumber)
        {
            string serial = string.Empty;

            if (serialNumber != null)
            {
                serial = serialNumber;
            }

            this.GetCalibrationForSerialNumber(serial);

            base.CurrentCalibration.SerialNumber = serial;
            base.CurrentCalibration.CalibrationInformation = new MTBRTCalibrationInformation();
            base.CurrentCalibration.CalibrationInformation.StructureVersion = LatestVersion.ToString(4);

            var simpleInOut = new MTBRTCalibrationListSimpleInOut
            {
                InputUnit = "mm",
                Interpolation = enumCalibrationIterpolationMode.linear,
                Id = "AiryscanZoomFocalDistance",
                CalibrationDataList = new List<MTBRTCalibrationListSimpleInOutValue>()
            };
            // The defaults are two linear points, input 55 to output 750 and input 1300 to output
            // 15000. For example, an input of 677.5 gives 7875. RecalculateMinMax must run after
            // the points are added.
            simpleInOut.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(55.0, 750.0));
            simpleInOut.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(1300.0, 15000.0));
            simpleInOut.RecalculateMinMax();

            // add the other calibration information
            base.CurrentCalibration.CalibrationList = new object[1];
            base.CurrentCalibration.CalibrationList[0] = simpleInOut;
            
            base.IsInitialized = true;

            return true;
        }

        /// <summary>
        /// returns the focal distance in [µm] for the given magnificationvalue
        /// </summary>
        /// <param name="mag">The magnification value</param>
        /// <returns> 0 if no object is initialized</returns>
        public double GetFocalDistanceFromMagnification(double mag)
        {
            if (!base.IsInitialized)
            {
                return 0.0;
            }

            // Returns 0 when uninitialized. The as-cast gives null, and so a
            // NullReferenceException, if CalibrationList[0] is not a simple in/out list.
            return ((base.CurrentCalibration.CalibrationList[0] as MTBRTCalibrationListSimpleInOut).GetInputFromOutput(mag));
        }

        /// <summary>
        /// returns the magnificationvalue for the given focal distance in [µm]
        /// </summary>
        /// <param name="dist">The dist  in [µm]</param>
        /// <returns> 0 if no object is initialized</returns>
        public double GetMagnificationFromFocalDistance(double dist)
        {
            if (!base.IsInitialized)
            {
                return 0.0;
            }

            return ((base.CurrentCalibration.CalibrationList[0] as MTBRTCalibrationListSimpleInOut).GetOutputFromInput(dist));
        }

        protected override bool ConvertVersion()
        {
            if (!base.IsInitialized)
            {
                return false;
            }

            if (base.Calibrations.AvailableCalibrations == null)
            {
                // looks like a file with written calibration!!
                return false;
            }

            System.Version current = new System.Version(base.CurrentCalibration.CalibrationInformation.StructureVersion);
            if (current >= LatestVersion)
            {
                return false; //no convertion
            }

            bool ret = false;
            if (current == new System.Version(1, 0, 0, 0))
            {
                ret = this.Convert_1_0_0_0(base.CurrentCalibration, LatestVersion);
            }
            return ret;
        }

        #region Convert methods for different versions
        private bool Convert_1_0_0_0(MTBRTCalibration calibrationData, Version newVersion)
        {
            //nothing to convert
            return false;
        }

        #endregion
    }
}
