/*
 * Adds a calibration object to a calibrated stand-alone servo and keeps it in step with the
 * servo's setup. InitFromXML first runs the base XML setup. It then gives the calibration its
 * default scale, taken from the servo's "nm" position scale. Once base initialization succeeds,
 * FinishInitialization finds the calibration file directory and loads or creates a calibration for
 * this device's ID. It sends the data to hardware only when the calibration object hands it out.
 * The remaining public methods forward to the calibration object and return false when it is null.
 */
using System.Xml;

using log4net;

using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl.Calibration;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBRTCtrlGratingServoLSM880 : MTBRTCtrlStandAloneCalibratedServoLSM, IMTBCalibration
    {
        /// <summary>
        /// Assigned when the object is built. The guards below return false if a subclass later
        /// sets it to null.
        /// </summary>
        protected MTBRTGratingServoCalibration m_CalibrationObject = new MTBRTGratingServoCalibration();

        public MTBRTCtrlGratingServoLSM880(MTBCtrlDevice device)
            : base(device)
        {
        }

        public MTBRTGratingServoCalibration Calibration
        {
            get { return m_CalibrationObject; }
        }

        /// <summary>
        /// Runs the base setup first, because the "nm" entry read here has to be in
        /// m_PositionScales by that point.
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);

            m_CalibrationObject.SetDefaultScale(m_PositionScales["nm"]);
        }
        /// <summary>
        /// Returns false only when base initialization fails. Failing to find, load or send a
        /// calibration still lets initialization succeed.
        /// </summary>
        public override bool FinishInitialization()
        {
            if (!base.FinishInitialization())
            {
                return false;
            }

            string filePath;

            // Load the calibration object now that the serial number is available
            if (MTBRTCalibrationHelper.FindCalibrationFilesDirectory(this, out filePath))
            {
                if (m_CalibrationObject.LoadOrCreateCalibration(filePath, this.ID))
                {
                    // Only send the calibration data if the calibration is valid. An invalid
                    // calibration will cause a position error.
                    MTBRTCalibration calibrationData;
                    if (m_CalibrationObject.GetCalibration(out calibrationData))
                    {
                        this.SendCalibrationToHardware(calibrationData);
                    }
                }
            }
            // Reached whether or not a calibration was found, loaded or sent.
            return true;
        }

        /// <summary>
        /// Check validity of the calibration curve
        /// </summary>
        public bool IsCalibrated()
        {
            if (m_CalibrationObject == null)
            {
                return false;
            }

            return m_CalibrationObject.IsCalibrated();
        }

        /// <summary>
        /// Get calibration data
        /// </summary>
        /// <returns>True if successful, else false</returns>
        public bool GetCalibration(out MTBRTCalibration calibrationData)
        {
            // Forwards with an empty serial number to the two-argument overload.
            return GetCalibration(out calibrationData, string.Empty);
        }

        /// <summary>
        /// Hands back a null out value and false when there is no calibration object; otherwise the
        /// calibration object decides both.
        /// </summary>
        public bool GetCalibration(out MTBRTCalibration calibrationData, string serialNumber)
        {
            if (m_CalibrationObject == null)
            {
                calibrationData = null;
                return false;
            }

            return m_CalibrationObject.GetCalibration(out calibrationData, serialNumber);
        }

        /// <summary>
        /// Set calibration data
        /// </summary>
        /// <param name="calibrationData">Calibration data</param>
        /// <returns>True if successful, else false</returns>
        public bool SetCalibration(MTBRTCalibration calibrationData)
        {
            return SetCalibration(calibrationData, string.Empty);
        }

        public bool SetCalibration(MTBRTCalibration calibrationData, string serialNumber)
        {
            if (m_CalibrationObject == null)
            {
                return false;
            }

            return m_CalibrationObject.SetCalibration(calibrationData, serialNumber);
        }

        /// <summary>
        /// Returns false without a calibration object; otherwise returns whatever the calibration
        /// object reports for generating its standard data.
        /// </summary>
        public bool GenerateStandardCalibrationData(string serialNumber)
        {
            if (m_CalibrationObject == null)
            {
                return false;
            }

            return m_CalibrationObject.GenerateStandardCalibrationData(serialNumber);
        }

        /// <summary>
        /// Send calibration data to hardware
        /// </summary>
        /// <returns>True if successful, else false</returns>
        public bool SendCalibrationToHardware(MTBRTCalibration calibrationData)
        {
            // A missing or empty calibration list returns false before anything reaches the
            // hardware.
            if (calibrationData.CalibrationList == null)
            {
                return false;
            }
            if (calibrationData.CalibrationList.Length < 1)
            {
                return false;
            }

            // Only the first list entry is used, and only when it is a simple in/out list. Any
            // other entry type sends nothing, yet the method still returns true.
            if (calibrationData.CalibrationList[0] is MTBRTCalibrationListSimpleInOut)
            {
                this.SetCalibrationDatas((MTBRTCalibrationListSimpleInOut)calibrationData.CalibrationList[0]);
            }
            return true;
        }

        public bool StoreToFile()
        {
            if (m_CalibrationObject == null)
            {
                return false;
            }
            return m_CalibrationObject.StoreToFile();
        }

        public bool ReloadFromFile()
        {
            if (m_CalibrationObject == null)
            {
                return false;
            }
            return m_CalibrationObject.ReloadFromFile();
        }

        public virtual bool ReloadFromHardware()
        {
            if (m_CalibrationObject == null)
            {
                return false;
            }
            return m_CalibrationObject.ReloadFromFile();
        }
    }
}
