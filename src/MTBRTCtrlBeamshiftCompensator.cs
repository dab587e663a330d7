/*
 * Controls a beamshift compensator made of two axis servos found elsewhere in the configuration
 * plus a calibration object. InitFromXML must run first: it reads the calibration directory and
 * derives the axis IDs. InitFromHardware then loads or creates the calibration file, and
 * FinishInitialization searches the full configuration for the servos by those IDs and passes the
 * calibration on. GetXPosControl and GetYPosControl hand out the servos, and every calibration
 * method forwards to the calibration object.
 */
namespace ZENLELIO.MTB.MicControl
{
    using log4net;
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControl.Calibration;
    using ZENLELIO.MTB.MicControlKernel;
    using ZENLELIO.MTB.MicControlKernelCan29;
    using ZENLELIO.MTB.MicControlKernelMDS;

    /// <summary>
    /// This class implements the single LSM880 beamshift compensator (including calibration) for a single MBs position for both axes.
    /// </summary>
    public class MTBRTCtrlBeamshiftCompensator :
                   MTBCtrlComponent,
                   IMTBRTBeamshiftCompensator,
                   ISupportsCalibrationDirectory
    {
        /// <summary>
        /// Owned per instance; holds the loaded calibration that all calibration methods below read
        /// or write.
        /// </summary>
        private readonly MTBRTBeamshiftCompensatorCalibration calibrationObject = new MTBRTBeamshiftCompensatorCalibration();
        private string xAxisID;
        private string yAxisID;
        private MTBRTCtrlStandAloneServoLSM xAxisServo;
        private MTBRTCtrlStandAloneServoLSM yAxisServo;

        /// <summary>
        /// Declared new to hide the base class logger so messages carry this class as source.
        /// </summary>
        private static readonly new ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public MTBRTCtrlBeamshiftCompensator(MTBCtrlDevice device) : base(device)
        {
            m_IsCan29 = false;

            m_UseMonitoringThreads = false;
        }

        /// <summary>
        /// Taken from the CalibrationDirectory element; stays null when the element is missing.
        /// </summary>
        public string CalibrationDirectory { get; private set; }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            if (node == null)
            {
                return;
            }

            XmlNode currentNode = node["CalibrationDirectory"];
            if (currentNode != null)
            {
                this.CalibrationDirectory = currentNode.InnerText;
            }

            // Everything from the first underscore of this ID, underscore included, is appended to
            // both axis IDs; e.g. ID "Comp_2" and XAxisID "Servo" give "Servo_2", and an ID
            // without underscore adds nothing.
            string lsmSuffix = string.Empty;
            if(base.ID.Contains('_'))
            {
                lsmSuffix = base.ID.Substring(base.ID.IndexOf('_'));
            }
            
            currentNode = node["XAxisID"];
            if (currentNode != null)
            {
                xAxisID = currentNode.InnerXml + lsmSuffix;
            }
            else
            {
                // An empty ID makes FinishInitialization skip the search, so GetXPosControl
                // returns null.
                xAxisID = string.Empty;
            }

            currentNode = node["YAxisID"];
            if (currentNode != null)
            {
                yAxisID = currentNode.InnerXml + lsmSuffix;
            }
            else
            {
                yAxisID = string.Empty;
            }            
        }

        public override bool InitFromHardware()
        {
            // A changed configuration returns false at once, skipping base initialization and
            // calibration loading.
            if(base.ConfigurationHasChanged)
            {
                return false;
            }

            if(log.IsDebugEnabled)
            {
                log.Debug("InitFromHardware - MTBRTCtrlBeamshiftCompensator");
            }

            bool ret = base.InitFromHardware();

            string calibFilesDirectory;
            // Without a found directory no calibration is loaded, and the base result alone is
            // returned.
            if(MTBRTCalibrationHelper.FindCalibrationFilesDirectory(this, out calibFilesDirectory))
            {
                // The calibration is keyed by this component's ID.
                this.calibrationObject.LoadOrCreateCalibration(calibFilesDirectory, this.ID);              
            }

            return ret;
        }

        public override bool FinishInitialization()
        {
            bool ret = base.FinishInitialization();

            // Scans every device and its components in the full configuration; the inner break
            // ends the component loop at the first match and the check below ends the device loop.
            int deviceCount = base.Device.GetRoot().GetDeviceCountFullConfig();
            if (!string.IsNullOrEmpty(xAxisID))
            {
                for (int i = 0; i < deviceCount; i++)
                {
                    IMTBDevice theDevice = base.Device.GetRoot().GetDeviceFullConfig(i);
                    for (int j = 0; j < theDevice.GetComponentCountFullConfig(); j++)
                    {
                        IMTBComponent theComponent = theDevice.GetComponentFullConfig(j);
                        if (theComponent.ID == this.xAxisID)
                        {
                            // The cast throws InvalidCastException if the component with this ID
                            // is of another type.
                            xAxisServo = (MTBRTCtrlStandAloneServoLSM)theComponent;
                            break;
                        }
                    }

                    if(xAxisServo != null)
                    {
                        break;
                    }
                }
            }

            // Same search as for X, using yAxisID.
            if (!string.IsNullOrEmpty(yAxisID))
            {
                for (int i = 0; i < deviceCount; i++)
                {
                    IMTBDevice theDevice = base.Device.GetRoot().GetDeviceFullConfig(i);
                    for (int j = 0; j < theDevice.GetComponentCountFullConfig(); j++)
                    {
                        IMTBComponent theComponent = theDevice.GetComponentFullConfig(j);
                        if (theComponent.ID == this.yAxisID)
                        { 
                            yAxisServo = (MTBRTCtrlStandAloneServoLSM)theComponent;
                            break;
                        }
                    }

                    if (yAxisServo != null)
                    {
                        break;
                    }
                }
            }

            MTBRTCalibration calibrationData;
            // Sends only when a calibration is available; &= keeps a failed base result false.
            if (this.calibrationObject.GetCalibration(out calibrationData))
            {
                ret &= this.SendCalibrationToHardware(calibrationData);
            }

            return ret;
        }

        public IMTBContinual GetXPosControl()
        {
            // Null when the X axis ID was empty or matched no component.
            if(xAxisServo == null)
            {
                return null;
            }
            return xAxisServo;
        }

        public IMTBContinual GetYPosControl()
        {
            if (yAxisServo == null)
            {
                return null;
            }
            return yAxisServo;
        }

        public bool IsCalibrated()
        {
            return this.calibrationObject.IsCalibrated();
        }

        public bool GetCalibration(out MTBRTCalibration calibrationData)
        {
            // An empty serial number is passed on to the calibration object.
            return this.GetCalibration(out calibrationData, string.Empty);
        }

        public bool GetCalibration(out MTBRTCalibration calibrationData, string serialNumber)
        {
            return this.calibrationObject.GetCalibration(out calibrationData, serialNumber);
        }

        public bool SetCalibration(MTBRTCalibration calibrationData)
        {
            return this.SetCalibration(calibrationData, string.Empty);
        }

        public bool SetCalibration(MTBRTCalibration calibrationData, string serialNumber)
        {
            return this.calibrationObject.SetCalibration(calibrationData, serialNumber);
        }

        public bool GenerateStandardCalibrationData(string serialNumber)
        {
            return this.calibrationObject.GenerateStandardCalibrationData(serialNumber);
        }

        /// <summary>
        /// Returns true and does nothing else, so the send in FinishInitialization never lowers
        /// ret.
        /// </summary>
        public bool SendCalibrationToHardware(MTBRTCalibration calibrationData)
        {
            return true;
        }

        public bool StoreToFile()
        {
            return this.calibrationObject.StoreToFile();
        }

        public bool ReloadFromFile()
        {
            return this.calibrationObject.ReloadFromFile();
        }

        public virtual bool ReloadFromHardware()
        {
            // Reads the calibration from the file again, just like ReloadFromFile.
            return this.calibrationObject.ReloadFromFile();
        }
    }
}
