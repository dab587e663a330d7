/*
 * Controls coupled spectral servos: every normal position command passes through a spectral
 * group's MoveAllowed check, and calibration data maps nanometre wavelengths to absolute servo
 * positions. InitFromXML reads the configuration and hands the "nm" position scale to the
 * calibration object. Init then resolves the spectral group from the ID suffix.
 * FinishInitialization loads or creates calibration data and sends its first simple in/out table
 * to the hardware. The wedge and prism subclasses then read their slit values from the unique-data
 * list that their own calibration classes add to the defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENLELIO.MTB.Api;
using System.Xml;
using ZENLELIO.MTB.MicControl.Calibration;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBRTCtrlCoupledServoLSM880 : MTBRTCtrlStandAloneCalibratedServoLSM, IMTBCalibration
    {
        protected static readonly object CoupledServoLock = new object();

        protected MTBRTCtrlSpectralGroup m_SpectralGroup;
        protected int m_MinDistance;
        protected string m_CoreId;
        protected string m_OppositeServoId;
        protected string m_AdditionalServoID;
        /// <summary>
        /// The wedge and prism constructors replace this instance with their own calibration
        /// subclass, and that subclass decides which unique-data entries appear in generated
        /// defaults.
        /// </summary>
        protected MTBRTCoupledServoCalibration m_CalibrationObject = new MTBRTCoupledServoCalibration();

        public MTBRTCtrlCoupledServoLSM880(MTBCtrlDevice device)
            : base(device)
        {
        }

        public MTBRTCoupledServoCalibration Calibration { get { return m_CalibrationObject; } }

        public double MinDistance { get { return m_MinDistance; } }
        public string CoreID
        {
            get
            {
                // Computed once and cached. It is the part of ID before the first underscore, so
                // "ServoShort_2" gives "ServoShort" and an ID without an underscore is used whole.
                if (m_CoreId == null)
                {
                    int pos = ID.IndexOf("_");
                    m_CoreId = pos < 0 ? ID : ID.Substring(0, pos);
                }
                return m_CoreId;
            }
        }
        public string OppositeServoID
        {
            get { return m_OppositeServoId; }
        }
        public string AdditionalServoID
        {
            get { return m_AdditionalServoID;}
        }
        /// <summary>
        /// Depends only on the cached CoreID, so "ServoShort_2" makes this true and IsLongWL false.
        /// </summary>
        public bool IsShortWL
        {
            get
            {
                return CoreID.EndsWith("Short");
            }
        }
        public bool IsLongWL
        {
            get
            {
                return CoreID.EndsWith("Long");
            }
        }
        public Boolean IsPiggyback { get; private set; }
        public Double LimitWL { get; protected set; }

        /// <summary>
        /// Calls the base implementation directly, so the spectral group's MoveAllowed check is
        /// skipped and OperationMode is left unchanged.
        /// </summary>
        public Boolean SetPositionCmdRaw(Int32 position, MTBCmdSetModes mode, Int32 timeout)
        {
            return base.SetPositionCmd(position, mode, timeout);
        }

        /// <summary>
        /// The base version returns the wavelength unchanged; the wedge subclass overrides it to
        /// clamp by the sign of LimitWL.
        /// </summary>
        public virtual Double LimitWLValue(double waveLength)
        {
            return waveLength;
        }

        public override void InitFromXML(System.Xml.XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);

            // This runs after base.InitFromXML. The nm scale becomes the source of the two end
            // points that GenerateDefaultValues writes into a new calibration table.
            m_CalibrationObject.SetDefaultScale(m_PositionScales["nm"]);

            // MinDistance is required: a missing element throws a NullReferenceException and a
            // non-integer throws a FormatException. The elements below are optional and leave
            // their fields null or false when absent.
            m_MinDistance = int.Parse(node["MinDistance"].InnerText);

            if (node["OppositeServo"] != null)
            {
                m_OppositeServoId = node["OppositeServo"].InnerText;
            }

            if (node["AdditionalServo"] != null)
            {
                m_AdditionalServoID = node["AdditionalServo"].InnerText;
            }

            if (node["IsPiggyback"] != null)
            {
                IsPiggyback = bool.Parse(node["IsPiggyback"].InnerText);
            }
        }

        public override void Init()
        {
            base.Init();
            // The suffix keeps its underscore, so ID "Wedge_2" selects "MTBLSM880SpectralGroup_2".
            // An ID without an underscore, or with one at index 0, selects the group name with no
            // suffix. The cast throws if the component has another type.
            int pos = ID.IndexOf('_');
            String suffix = pos < 1 ? "" : ID.Substring(pos);            
            m_SpectralGroup = (MTBRTCtrlSpectralGroup)Device.Root.GetComponentFullConfig("MTBLSM880SpectralGroup" + suffix);
        }

        /// <summary>After the main device is fully initialized the initialization of all children are called</summary>
        public override bool FinishInitialization()
        {
            // If base initialization fails, no calibration is loaded. Otherwise the method returns
            // true even when no directory is found or loading fails.
            if (!base.FinishInitialization())
            {
                return false;
            }
            string calibFilesDirectory;
            if (MTBRTCalibrationHelper.FindCalibrationFilesDirectory(this, out calibFilesDirectory))
            {
                MTBRTCalibration calibData;
                if (m_CalibrationObject.LoadOrCreateCalibration(calibFilesDirectory, ID, null))
                {
                    if (m_CalibrationObject.GetCalibration(out calibData))
                    {
                        // Only the calibration retrieved after a successful load or create is
                        // sent, so the hardware keeps its previous values when either step fails.
                        SendCalibrationToHardware(calibData);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Alle SetPosition Befehle für das WedgeServo müssen auf diese Methode umgeleitet sein, egal ob sie über den 
        /// Prisma oder den Wedge aufgerufen werden
        /// </summary>
        public override Boolean SetPositionCmd(Int32 position, MTBCmdSetModes mode, Int32 timeout)
        {
            Int32 newPosition;
            Boolean bRet = false;
            // MoveAllowed may replace the requested position; the adjusted newPosition is what
            // gets sent. When the move is refused, nothing is sent, the mode stays as it was, and
            // false is returned.
            if(m_SpectralGroup.MoveAllowed(CoreID, position, out newPosition, true))
            {
                bRet = base.SetPositionCmd(newPosition, mode, timeout);
                // Set after every allowed move, whatever the base command returned.
                m_SpectralGroup.OperationMode = MTBRTSpectralGroupOperationMode.Manual;
            }

            return bRet;
        }

        #region IMTBCalibration Members

        /// <summary>
        /// Each IMTBCalibration member forwards to m_CalibrationObject and returns false, with null
        /// output data, when that field is null.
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
        /// Uses an empty serial number, the same value GenerateDefaultValues substitutes for null.
        /// </summary>
        public bool GetCalibration(out MTBRTCalibration calibrationData)
        {
            return GetCalibration(out calibrationData, String.Empty);
        }

        public bool GetCalibration(out MTBRTCalibration calibrationData, string serialNumber)
        {
            if (m_CalibrationObject == null)
            {
                calibrationData = null;
                return false;
            }
            return m_CalibrationObject.GetCalibration(out calibrationData, serialNumber);
        }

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

        public bool GenerateStandardCalibrationData(string serialNumber)
        {
            if (m_CalibrationObject == null)
            {
                return false;
            }
            return m_CalibrationObject.GenerateStandardCalibrationData(serialNumber);
        }

        /// <summary>
        /// Only the first list entry is used, and only when it is a simple in/out table. The method
        /// still returns true if that entry has another type and nothing was sent. A null
        /// calibrationData throws.
        /// </summary>
        public bool SendCalibrationToHardware(MTBRTCalibration calibrationData)
        {
            if (calibrationData.CalibrationList == null)
            {
                return false;
            }

            if (calibrationData.CalibrationList.Length < 1)
            {
                return false;
            }

            if (calibrationData.CalibrationList[0] is MTBRTCalibrationListSimpleInOut)
		{
                SetCalibrationDatas(calibrationData.CalibrationList[0] as MTBRTCalibrationListSimpleInOut);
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

        #endregion
    }

    /// <summary>
    /// A wedge servo with wedge calibration defaults. After initialization it holds LimitWL and a
    /// table of absolute slit positions, both read from the calibration's unique data.
    /// </summary>
    public class MTBRTCtrlWedgeServoLSM880 : MTBRTCtrlCoupledServoLSM880
    {
        /// <summary>
        /// Maps a slit key, taken from the number after the underscore in "SlitPosition_N" or
        /// produced by GetSlitWLKey, to an absolute servo position.
        /// </summary>
        private Dictionary<int, int> m_SlitPositions;

        public MTBRTCtrlWedgeServoLSM880(MTBCtrlDevice device)
            : base(device)
        {
            m_CalibrationObject = new MTBRTWedgeServoCalibration();
            m_SlitPositions = new Dictionary<int, int>();
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException when FinishInitialization loaded no
        /// entry for this key.
        /// </summary>
        public int GetSlitPosition(double slitWL)
        {
            int slitWLKey = MTBRTCtrlSpectralGroup.GetSlitWLKey(slitWL);
            return m_SlitPositions[slitWLKey];
        }

        public double GetSlitPositionWL(double slitWL)
        {
            // Converts the stored position to a wavelength; if the calibration is not initialized,
            // the raw position is returned as a double.
            return Calibration.GetWaveLengthFromAbsValue(GetSlitPosition(slitWL));
        }

        public override bool FinishInitialization()
        {
            if (!base.FinishInitialization())
            {
                return false;
            }
            MTBRTCalibration calibData;
            // Reads the calibration that base.FinishInitialization just loaded and uses the first
            // unique-data list found in it.
            if (this.m_CalibrationObject.GetCalibration(out calibData))
            {
                object uniqueDataListObject = Array.Find(calibData.CalibrationList,
                                                         cl => cl is MTBRTCalibrationListUniqueData);
                if (uniqueDataListObject != null)
                {
                    string valueAsString;
                    // LimitWL is stored as an absolute position and converted to a wavelength. If
                    // the value does not parse, an error is logged and LimitWL stays at its
                    // default of 0.
                    if (((MTBRTCalibrationListUniqueData) uniqueDataListObject).GetValue("LimitWL", out valueAsString))
                    {
                        int intValue;
                        if(Int32.TryParse(valueAsString, out intValue))
                        {
                            LimitWL = Calibration.GetWaveLengthFromAbsValue(intValue);
                        }
                        else
                        {
                            log.ErrorFormat("Invalid number format for LimitWL");
                        }
                    }
                    foreach (MTBRTCalibrationUniqueDataValue uniqueDataValue in ((MTBRTCalibrationListUniqueData) uniqueDataListObject).CalibrationUniqueDataValues)
                    {
                        if (uniqueDataValue.Key.StartsWith("SlitPosition"))
                        {
                            // "SlitPosition_5" splits to key 5. A key without an underscore or a
                            // non-integer second part throws and aborts initialization. Duplicate
                            // keys keep the last value.
                            int slitWLKey = Int32.Parse(uniqueDataValue.Key.Split('_')[1]);
                            int position;
                            if (Int32.TryParse(uniqueDataValue.Value, out position))
                            {
                                m_SlitPositions[slitWLKey] = position;
                            }
                            else
                            {
                                log.ErrorFormat("Invalid number format for {0}", uniqueDataValue.Key);
                                // An unparsable position is still registered, as 0, so
                                // GetSlitPosition does not throw for that key.
                                m_SlitPositions[slitWLKey] = 0;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// So it just needs one limit value 
        /// </summary>
        public override Double LimitWLValue(double waveLength)
        {
            // Only the sign of LimitWL matters. With LimitWL positive, -3 becomes 0 and 7 stays 7.
            // With LimitWL 0 or negative, which includes an unset value, 7 becomes 0 and -3 stays.
            double lcWl = waveLength;
            if (LimitWL > 0)
            {
                // pos limit
                lcWl = Math.Max(0d, waveLength);
            }
            else
            {
                // neg limit
                lcWl = Math.Min(0d, waveLength);
            }

            return lcWl;
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }

    /// <summary>
    /// A prism servo with prism calibration defaults; after initialization it holds per-slit
    /// distances read as doubles from the calibration's unique data.
    /// </summary>
    public class MTBRTCtrlPrismServoLSM880 : MTBRTCtrlCoupledServoLSM880
    {
        private Dictionary<int, double> m_SlitDistanceWLs;

        public MTBRTCtrlPrismServoLSM880(MTBCtrlDevice device)
            : base(device)
        {
            m_CalibrationObject = new MTBRTPrismServoCalibration();
            m_SlitDistanceWLs = new Dictionary<int, double>();
        }

        /// <summary>
        /// Throws KeyNotFoundException when no "SlitDistance_N" entry produced this key.
        /// </summary>
        public double GetSlitDistanceWL(double slitWL)
        {
            int slitWLKey = MTBRTCtrlSpectralGroup.GetSlitWLKey(slitWL);
            return m_SlitDistanceWLs[slitWLKey];
        }

        public override bool FinishInitialization()
        {
            if (!base.FinishInitialization())
            {
                return false;
            }
            MTBRTCalibration calibData;
            if (this.m_CalibrationObject.GetCalibration(out calibData))
            {
                object uniqueDataListObject = Array.Find(calibData.CalibrationList,
                                                         cl => cl is MTBRTCalibrationListUniqueData);
                if (uniqueDataListObject != null)
                {
                    foreach (MTBRTCalibrationUniqueDataValue uniqueDataValue in ((MTBRTCalibrationListUniqueData) uniqueDataListObject).CalibrationUniqueDataValues)
                    {
                        if (uniqueDataValue.Key.StartsWith("SlitDistance"))
                        {
                            int slitWLKey = Int32.Parse(uniqueDataValue.Key.Split('_')[1]);
                            double distance;
                            // Invariant culture makes "30.0" parse the same way under any system
                            // locale. NumberStyles.Any also accepts signs, separators and currency
                            // symbols.
                            if (Double.TryParse(uniqueDataValue.Value, System.Globalization.NumberStyles.Any,
                                                System.Globalization.NumberFormatInfo.InvariantInfo, out distance))
                            {
                                m_SlitDistanceWLs[slitWLKey] = distance;
                            }
                            else
                            {
                                log.ErrorFormat("Invalid number format for {0}", uniqueDataValue.Key);
                                // A bad value is stored as 0 so the key remains available to
                                // GetSlitDistanceWL.
                                m_SlitDistanceWLs[slitWLKey] = 0;
                            }
                        }
                    }
                }
            }
            return true;
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }

    /// <summary>
    /// Calibration that converts between wavelength and absolute position through the simple in/out
    /// table at index 0 of the current calibration's list.
    /// </summary>
    public class MTBRTCoupledServoCalibration : MTBRTCalibrationBase
    {
        private MTBScale m_DefaultScale;
        /// <summary>
        /// Written into the StructureVersion of newly generated defaults; ConvertVersion compares
        /// stored data against it.
        /// </summary>
        private static readonly Version LatestVersion = new Version(1, 0, 1, 0);

        public void SetDefaultScale(MTBScale defaultScale)
        {
            this.m_DefaultScale = defaultScale;
        }

        protected override Boolean GenerateDefaultValues(string serialNumber)
        {
            // Nothing can be generated until SetDefaultScale has supplied a scale.
            if (m_DefaultScale == null)
            {
                return false;
            }
            String currentSerialNumber = String.Empty;
            if (serialNumber != null)
            {
                currentSerialNumber = serialNumber;
            }
            // Called before CurrentCalibration is used; the lines below overwrite its serial
            // number, information and list.
            GetCalibrationForSerialNumber(currentSerialNumber);

            CurrentCalibration.SerialNumber = currentSerialNumber;

            this.CurrentCalibration.CalibrationInformation = new MTBRTCalibrationInformation();
            this.CurrentCalibration.CalibrationInformation.StructureVersion = LatestVersion.ToString(4);

            MTBRTCalibrationListSimpleInOut simpleInOut = new MTBRTCalibrationListSimpleInOut();
            simpleInOut.InputUnit = m_DefaultScale.Unit;
            simpleInOut.Interpolation = enumCalibrationIterpolationMode.Segments;
            simpleInOut.Id = "CoupledServoNm";
            simpleInOut.CalibrationDataList = new List<MTBRTCalibrationListSimpleInOutValue>();
            // The two points pair the scaled minimum with the AD minimum and the scaled maximum
            // with the AD maximum, so the input side is the scale's unit and the output side is
            // the raw position.
            simpleInOut.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(m_DefaultScale.MinScaledValue, m_DefaultScale.MinADValue));
            simpleInOut.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(m_DefaultScale.MaxScaledValue, m_DefaultScale.MaxADValue));
            simpleInOut.RecalculateMinMax();

            // The list is replaced with exactly one entry. Subclasses append after it, so the
            // simple table stays at index 0, where SendCalibrationToHardware and the conversion
            // methods look for it.
            CurrentCalibration.CalibrationList = new Object[1];
            CurrentCalibration.CalibrationList[0] = simpleInOut;
            // From now on the conversion methods use the table instead of returning their input
            // unchanged.
            IsInitialized = true;
            return true;
        }

        protected override Boolean ConvertVersion()
        {
            if (!IsInitialized)
            {
                return false;
            }
            if (Calibrations.AvailableCalibrations == null)
            {
                return false;
            }
            Version storedVersion = new Version(CurrentCalibration.CalibrationInformation.StructureVersion);
            if (storedVersion >= LatestVersion)
            {
                return false;
            }

            bool retVal = false;
            if (storedVersion == new Version(1, 0, 0, 0))
            {
                MTBRTCalibration deviceCalData = CurrentCalibration;
                retVal = Convert_1_0_0_0(deviceCalData, LatestVersion);
            }

            return retVal;
        }

        /// <summary>
        /// Before initialization, this is an identity mapping. Afterwards it reads the
        /// output-to-input direction of the table, which throws if entry 0 is not a simple in/out
        /// list.
        /// </summary>
        public double GetWaveLengthFromAbsValue(double absValue)
        {
            if (!IsInitialized)
            {
                return absValue;
            }

            return (CurrentCalibration.CalibrationList[0] as MTBRTCalibrationListSimpleInOut).GetInputFromOutput(absValue);
        }

        public double GetAbsValueFromWaveLength(double waveLength)
        {
            if (!IsInitialized)
            {
                return waveLength;
            }

            return (CurrentCalibration.CalibrationList[0] as MTBRTCalibrationListSimpleInOut).GetOutputFromInput(waveLength);
        }

        private Boolean Convert_1_0_0_0(MTBRTCalibration calibrationData, Version newVersion)
        {
            return false;
        }
    }

    /// <summary>
    /// Adds to the base defaults a unique-data list with LimitWL and SlitPosition entries for keys
    /// 3, 5 and 10; the wedge servo's FinishInitialization parses these.
    /// </summary>
    public class MTBRTWedgeServoCalibration : MTBRTCoupledServoCalibration
    {
        protected override Boolean GenerateDefaultValues(string serialNumber)
        {
            if (!base.GenerateDefaultValues(serialNumber))
            {
                return false;
            }
            MTBRTCalibrationListUniqueData uniqueData = new MTBRTCalibrationListUniqueData();
            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue(){Key = "LimitWL", Value = "2041"});
            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "SlitPosition_3", Value = "2200" });
            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "SlitPosition_5", Value = "2270" });
            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "SlitPosition_10", Value = "2320" });

            // The array is grown by one with existing entries copied first, giving [table,
            // uniqueData].
            Object[] list = this.CurrentCalibration.CalibrationList;
            this.CurrentCalibration.CalibrationList = new object[list.Length + 1];
            list.CopyTo(this.CurrentCalibration.CalibrationList, 0);
            this.CurrentCalibration.CalibrationList[this.CurrentCalibration.CalibrationList.Length - 1] = uniqueData;

            return true;
        }
    }


    /// <summary>
    /// Adds SlitDistance entries for keys 3, 5 and 10 as decimal strings, which the prism servo
    /// parses with invariant culture.
    /// </summary>
    public class MTBRTPrismServoCalibration : MTBRTCoupledServoCalibration
    {
        protected override Boolean GenerateDefaultValues(string serialNumber)
        {
            if (!base.GenerateDefaultValues(serialNumber))
            {
                return false;
            }
            MTBRTCalibrationListUniqueData uniqueData = new MTBRTCalibrationListUniqueData();
            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "SlitDistance_3", Value = "30.0" });
            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "SlitDistance_5", Value = "30.0" });
            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "SlitDistance_10", Value = "30.0" });

            Object[] list = this.CurrentCalibration.CalibrationList;
            this.CurrentCalibration.CalibrationList = new object[list.Length + 1];
            list.CopyTo(this.CurrentCalibration.CalibrationList, 0);
            this.CurrentCalibration.CalibrationList[this.CurrentCalibration.CalibrationList.Length - 1] = uniqueData;

            return true;
        }
    }
}
