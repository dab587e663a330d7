/*
 * Configures the hardware pieces of a laser-scanning system: detector and grating calibrations,
 * laser-safety mode tables, acousto-optic (AOTF) channels bound to MDS lines, relay position
 * mapping, a calibrated zoom servo, and a laser-module device that answers firmware queries
 * through its CAN 2.9 sub-device. The calibration classes fill `CurrentCalibration` with defaults
 * and upgrade older structure versions. At startup, `Init` on the AOTF classes finds the MDS
 * controller through the owning `MTBRTCtrlDeviceLaserModuleLSM880`, which stores it in `MDSDevice`
 * from `InitSlaveDevice`. `FinishInitialization` then binds laser lines to AOTF channels, so slave
 * devices must be registered before `Init` runs.
 */
using log4net;
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;
using ZENLELIO.MTB.Simulation;
using ZENLELIO.MTB.Api;
using System.Linq;
using ZENLELIO.MTB.MicControl.Calibration;
using System.Collections.Generic;

namespace ZENLELIO.MTB.MicControl
{
    #region  overload helper class ...

    /// <summary>
    /// Pairs a servo ID with a target step position; `MoveDone` starts false on construction and is
    /// set by whoever tracks the move.
    /// </summary>
    internal class ServoTargetPosition
    {
        public string ServoID { get; set; }
        public int TargetPosition { get; set; }
        public bool MoveDone { get; set; }

        public ServoTargetPosition(string servoID, int targetPosition)
        {
            ServoID = servoID;
            TargetPosition = targetPosition;
            MoveDone = false;
        }
    }
    #endregion  overload helper class ...

    public class MTBRTCtrlTubeChangerLSM880 : MTBRTCtrlStandAloneChangerLSM
    {
        public MTBRTCtrlTubeChangerLSM880(MTBCtrlDevice device)
            : base(device)
        {
        }
    }

    /// <summary>
    /// Default and upgrade logic for the Quasar detector calibration, with a structure version of
    /// 1.0.2.0.
    /// </summary>
    public class MTBRTDetectorMetaQuasarCalibration : MTBRTDetectorMetaCalibration
    {
        private static readonly Version LatestVersion = new Version(1, 0, 2, 0);

        protected override bool GenerateDefaultValues(string serialNumber)
        {
            var serNo = string.Empty;
            if(serialNumber != null)
            {
                serNo = serialNumber;
            }

            // Selects or creates the calibration entry for this serial number; the lines after it
            // fill in that entry as `CurrentCalibration`.
            GetCalibrationForSerialNumber(serNo);
            CurrentCalibration.SerialNumber = serNo;
            CurrentCalibration.CalibrationInformation = new MTBRTCalibrationInformation();
            CurrentCalibration.CalibrationInformation.StructureVersion = LatestVersion.ToString(4);

            MTBRTCalibrationListUniqueData uniqueData = new MTBRTCalibrationListUniqueData();
            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "Gamma", Value = "11" });
            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "BFactor", Value = "1.0E-39" });
            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "FcsVoltage", Value = "900" });
            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "PhotonCountingVoltage", Value = "900" });
            // Both helpers add a key only if it is missing, so the same calls are reused by the
            // version upgrade without making duplicates.
            AddElementWidth(uniqueData);
            AddDiscriCoarse(uniqueData);

            // This calibration is needed for FCS, but not for Photon counting
            MTBRTCalibrationListSimpleInOut simple = new MTBRTCalibrationListSimpleInOut();
            simple.InputUnit = "";
            simple.Interpolation = enumCalibrationIterpolationMode.Linear;
            simple.Id = "GainCalibration";
            simple.CalibrationDataList = new List<MTBRTCalibrationListSimpleInOutValue>();
            // The data list is empty here, so min/max are recalculated over zero points.
            simple.RecalculateMinMax();

            MTBRTCalibrationListMetaDetector metaDetector = new MTBRTCalibrationListMetaDetector();
            GenerateChannelCalibration(ref metaDetector);

            // Consumers find these parts by index or by type. `Convert_1_0_1_0` looks up the
            // unique data with `OfType`, so its position in the array does not matter there.
            CurrentCalibration.CalibrationList = new object[3];
            CurrentCalibration.CalibrationList[0] = uniqueData;
            CurrentCalibration.CalibrationList[1] = simple;
            CurrentCalibration.CalibrationList[2] = metaDetector;

            IsInitialized = true;
            return true;
        }

        protected override bool ConvertVersion()
        {
            bool convertVersion = false;
            if(!IsInitialized)
            {
                return convertVersion;
            }

            if(Calibrations.AvailableCalibrations == null)
            {
                return convertVersion;
            }

            // StructureVersion must parse as a Version string, or the constructor throws. Only
            // versions below LatestVersion get converted; 1.0.1.0 and older get the entries added
            // since.
            Version oldVersion = new Version(CurrentCalibration.CalibrationInformation.StructureVersion);
            if(oldVersion >= LatestVersion)
            {
                return convertVersion;
            }

            if(oldVersion <= new Version(1, 0, 1, 0))
            {
                convertVersion = Convert_1_0_1_0(CurrentCalibration, LatestVersion);
            }
            return convertVersion;
        }

        /// <summary>
        /// Adds "ElementWidthNm" = "8.59" only when no entry with that key exists, so repeated
        /// calls leave a single entry.
        /// </summary>
        private void AddElementWidth(MTBRTCalibrationListUniqueData uniqueList)
        {
            if(uniqueList.CalibrationUniqueDataValues.All(c => c.Key != "ElementWidthNm"))
            {
                uniqueList.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "ElementWidthNm", Value = "8.59" });
            }
        }

        private bool Convert_1_0_1_0(MTBRTCalibration calibrationData, Version newVersion)
        {
            var uniqueData = calibrationData.CalibrationList.OfType<MTBRTCalibrationListUniqueData>().FirstOrDefault();
            if(uniqueData != null)
            {
                AddElementWidth(uniqueData);
                AddDiscriCoarse(uniqueData);
                calibrationData.CalibrationInformation.StructureVersion = newVersion.ToString(4);
            }

            return true;
        }
    }

    /// <summary>
    /// Calibration that maps grating wavelength values to servo AD positions through a two-point
    /// linear table and a neutral position entry.
    /// </summary>
    public class MTBRTGratingServoCalibration : MTBRTCalibrationBase
    {
        private static readonly Version LatestVersion = new Version(1, 0, 2, 0);
        /// <summary>
        /// Must be set through `SetDefaultScale` before default generation; without it
        /// `GenerateDefaultValues` returns false and leaves the calibration untouched.
        /// </summary>
        private MTBScale m_DefaultScale;

        public void SetDefaultScale(MTBScale defaultScale)
        {
            m_DefaultScale = defaultScale;
        }

        /// <summary>
        /// Creates a two-entry calibration. Index 0 is the "CoupledServoNm" linear table, whose two
        /// points pair the scale's minimum and maximum scaled values (input, in the scale's unit)
        /// with the matching AD values (output). Index 1 is the unique data holding
        /// "NeutralPositionInSteps".
        /// </summary>
        protected override bool GenerateDefaultValues(string serialNumber)
        {
            if(m_DefaultScale == null)
            {
                return false;
            }

            var serNo = string.Empty;
            if (serialNumber != null)
            {
                serNo = serialNumber;
            }

            GetCalibrationForSerialNumber(serNo);
            CurrentCalibration.SerialNumber = serNo;
            CurrentCalibration.CalibrationInformation = new MTBRTCalibrationInformation();
            CurrentCalibration.CalibrationInformation.StructureVersion = LatestVersion.ToString(4);

            MTBRTCalibrationListSimpleInOut coupledServoNm = new MTBRTCalibrationListSimpleInOut();
            coupledServoNm.InputUnit = m_DefaultScale.Unit;
            coupledServoNm.Interpolation = enumCalibrationIterpolationMode.Linear;
            coupledServoNm.Id = "CoupledServoNm";
            coupledServoNm.CalibrationDataList = new System.Collections.Generic.List<MTBRTCalibrationListSimpleInOutValue>();
            // Each value is built as (scaled input, AD output), which fixes the direction used by
            // the wavelength accessors below.
            coupledServoNm.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(m_DefaultScale.MinScaledValue, m_DefaultScale.MinADValue));
            coupledServoNm.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(m_DefaultScale.MaxScaledValue, m_DefaultScale.MaxADValue));
            coupledServoNm.RecalculateMinMax();

            CurrentCalibration.CalibrationList = new object[2];
            // The accessors read index 0 directly, so the linear table must stay first in this
            // array.
            CurrentCalibration.CalibrationList[0] = coupledServoNm;

            CurrentCalibration.CalibrationList[1] = CreateUniqueData();

            IsInitialized = true;
            return true;
        }

        /// <summary>
        /// Builds a fresh unique-data part on each call, holding only "NeutralPositionInSteps" =
        /// "257".
        /// </summary>
        private MTBRTCalibrationListUniqueData CreateUniqueData()
        {
            return new MTBRTCalibrationListUniqueData()
            {
                CalibrationUniqueDataValues =
                {
                    new MTBRTCalibrationUniqueDataValue()
                    {
                        Key = "NeutralPositionInSteps",
                        Value = "257"
                    }
                }
            };
        }

        #region IMTBCalibration

        protected override bool ConvertVersion()
        {
            bool convertVersion = false;
            if (!IsInitialized)
            {
                return convertVersion;
            }

            if (Calibrations.AvailableCalibrations == null)
            {
                return convertVersion;
            }

            // Throws if the stored string is not in a format `Version` accepts.
            Version oldVersion = new Version(CurrentCalibration.CalibrationInformation.StructureVersion);
            if (oldVersion >= LatestVersion)
            {
                return convertVersion;
            }

            if (oldVersion == new Version(1, 0, 1, 0))
            {
                convertVersion = Convert_1_0_1_0(CurrentCalibration, LatestVersion);
            }

            return convertVersion;
        }

        #endregion IMTBCalibration

        #region Access Calibration Data

        /// <summary>
        /// Maps a servo absolute value back to a wavelength by reading the table from output to
        /// input. Before initialization the value is passed through unchanged, so callers get the
        /// raw number rather than an error.
        /// </summary>
        public double GetWaveLengthFromAbsValue(double absValue)
        {
            if (!IsInitialized)
            {
                return absValue;
            }

            // The `as` cast yields null if index 0 is not the simple in/out table, and the next
            // call would then throw.
            var calibrationData = ((CurrentCalibration.CalibrationList[0]) as MTBRTCalibrationListSimpleInOut);
            return calibrationData.GetInputFromOutput(absValue);
        }

        /// <summary>
        /// Inverse of `GetWaveLengthFromAbsValue`: interpolates from the wavelength input to the
        /// absolute output value, with the same pass-through when uninitialized.
        /// </summary>
        public double GetAbsValueFromWaveLength(double waveLength)
        {
            if(!IsInitialized)
            {
                return waveLength;
            }

            var calibrationData = ((CurrentCalibration.CalibrationList[0]) as MTBRTCalibrationListSimpleInOut);
            return calibrationData.GetOutputFromInput(waveLength);
        }

        #endregion

        #region Version convert
        /// <summary>
        /// Appends the unique-data part only if none exists. Because arrays are fixed size, the
        /// list is copied, extended and written back as a new array. The version is stamped only in
        /// that branch; if the part already exists, the version is left as it was, and true is
        /// returned either way.
        /// </summary>
        private bool Convert_1_0_1_0(MTBRTCalibration calibrationData, Version newVersion)
        {
            // New package for UniqueData (NeutralPositionInSteps)
            var calibrations = calibrationData.CalibrationList.ToList();
            if (!calibrations.Any(l => l is MTBRTCalibrationListUniqueData))
            {
                calibrations.Add(CreateUniqueData());
                calibrationData.CalibrationList = calibrations.ToArray();
                calibrationData.CalibrationInformation.StructureVersion = newVersion.ToString(4);
            }

            return true;
        }

        #endregion
    }

    /// <summary>
    /// Holds, for each laser safety mode, the changer positions that mode requires. The table is
    /// keyed by changer MTB ID and read from the component's XML.
    /// </summary>
    public class MTBRTLaserSafetyManager : MTBCtrlComponent, IMTBRTLaserSafetyManager
    {
        /// <summary>
        /// Filled only by `InitFromXML`; an empty table means no modes were configured.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<MTBRTLaserSafetyMode, System.Collections.Generic.Dictionary<string, int>> laserSafetyModes = new System.Collections.Generic.Dictionary<MTBRTLaserSafetyMode, System.Collections.Generic.Dictionary<string, int>>();

        public MTBRTLaserSafetyManager(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// Reads each "Mode" element under "SystemModes". Its "Id" attribute is parsed as an enum
        /// name, and each child element supplies "MtbId" and "Position".
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            XmlElement systemModesNode = node["SystemModes"];
            if (systemModesNode != null)
            {
                foreach (XmlNode currentModeNode in systemModesNode.GetElementsByTagName("Mode"))
                {
                    // store changer positions for each mode:
                    Dictionary<string, int> changerPositions = new Dictionary<string, int>();
                    // `Enum.Parse` throws for an unknown mode name, and `Add` throws if the same
                    // mode appears twice. A missing "Id" attribute fails with a null reference.
                    laserSafetyModes.Add(((MTBRTLaserSafetyMode)Enum.Parse(typeof(MTBRTLaserSafetyMode), currentModeNode.Attributes["Id"].InnerText)), changerPositions);

                    foreach (XmlNode currentXmlNode in currentModeNode.ChildNodes)
                    {
                        // Every child node of a mode must carry both attributes. A repeated MtbId
                        // within one mode throws, and `int.Parse` uses the current culture.
                        changerPositions.Add(currentXmlNode.Attributes["MtbId"].InnerText, int.Parse(currentXmlNode.Attributes["Position"].InnerText));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored dictionary itself for a known mode. Changes made by a caller
        /// therefore alter the table. An unknown mode gets a new empty dictionary each time.
        /// </summary>
        public Dictionary<string, int> GetLaserSafetyModeChangerPositions(MTBRTLaserSafetyMode mode)
        {
            if (laserSafetyModes.TryGetValue(mode, out Dictionary<string, int> changerPositions))
            {
                return changerPositions;
            }

            return new Dictionary<string, int>();
        }
    }

    /// <summary>
    /// AOTF channel that forwards frequency and power changes to a matching MDS line, chosen by
    /// `MDSLineId` from the XML.
    /// </summary>
    public class MTBRTCtrlAOTFChannelLsmMds : MTBRTCtrlAOTFChannelLSM
    {
        /// <summary>
        /// Parsed from the "MDSLineId" XML element; 0 until `InitFromXML` runs.
        /// </summary>
        private int m_MDSLineId;
        /// <summary>
        /// Bound in `Init` to the first controller channel with the same line ID; it stays null
        /// when no MDS device or matching line exists.
        /// </summary>
        protected MTBRTCtrlMDSLine m_MDSChannel;

        public MTBRTCtrlAOTFChannelLsmMds(MTBRTCtrlLaserModule laserModule)
            : base(laserModule)
        {
            m_MDSLineId = 0;
            m_MDSChannel = null;
        }

        public int MDSLineId
        {
            get { return m_MDSLineId; }
        }

        public MTBRTCtrlMDSLine MDSChannel
        {
            get { return m_MDSChannel; }
        }

        /// <summary>
        /// Sends the frequency and power to the MDS line with output Off, but only when a line is
        /// bound and available. The cached values are updated and true is returned in every case,
        /// so the channel keeps working without MDS hardware.
        /// </summary>
        protected override bool SetFrequencyCmd(double frequency, double power)
        {
            if (null != m_MDSChannel)
            {
                if (m_MDSChannel.IsAvailable)
                {
                    m_MDSChannel.SetLine(frequency, power, MTBOnOff.Off);
                }
            }

            m_Frequency = frequency;
            m_Power = power;
            return true;
        }

        /// <summary>
        /// Same pattern as above for frequency alone: the hardware is updated if possible, and the
        /// cache and true result are unconditional.
        /// </summary>
        protected override bool SetFrequencyCmd(double frequency)
        {
            if (null != m_MDSChannel)
            {
                if (m_MDSChannel.IsAvailable)
                {
                    m_MDSChannel.SetFrequency(frequency);
                }
            }

            m_Frequency = frequency;
            return true;
        }

        /// <summary>
        /// Unlike the frequency commands, the MDS `SetPower` result is returned when a line is
        /// available. The cached power is stored even when that call reports false.
        /// </summary>
        protected override bool SetPowerCmd(double power)
        {
            bool rv = true;
            if (null != m_MDSChannel)
            {
                if (m_MDSChannel.IsAvailable)
                {
                    rv = m_MDSChannel.SetPower(power);
                }
            }

            m_Power = power;
            return rv;
        }

        /// <summary>
        /// Switches the channel off before dropping the laser line reference, so the hardware is
        /// not left emitting for a line no longer tracked.
        /// </summary>
        public override void ResetAOTFLaserLine()
        {
            SetOnOffCmd(MTBOnOff.Off);
            m_AOTFLaserLine = null;
        }

        /// <summary>
        /// The `finally` block clears the MDS line reference even if logging throws and the `catch`
        /// returns early.
        /// </summary>
        public override void Uninitialize()
        {
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("Uninitialize - MTBRTCtrlAOTFChannel");
                }
            }
            catch
            {
                return;
            }
            finally
            {
                m_MDSChannel = null;
            }
        }

        /// <summary>
        /// A null node is ignored. Otherwise the base settings are read first, then "MDSLineId" is
        /// parsed as an invariant-culture integer.
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            if (null == node)
            {
                return;
            }

            if (log.IsDebugEnabled)
            {
                log.Debug("InitFromXML - MTBRTCtrlAOTFChannelLsmMds");
            }

            base.InitFromXML(node, toCompare);

            try
            {
                XmlNode mdsLineIdNode = node["MDSLineId"];
                m_MDSLineId = int.Parse(mdsLineIdNode.InnerXml, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"),
                                       (MTBExceptionCode)(MTBKernelExceptionCode.ERR_CONFIG_FILE),
                                        ex,
                                        "AOTFChannel \"" + Name + "\"");
            }
        }

        /// <summary>
        /// Needs `LaserModule.Device` to be an `MTBRTCtrlDeviceLaserModuleLSM880`; the cast throws
        /// otherwise. Its `MDSDevice` is set only if `InitSlaveDevice` ran earlier.
        /// </summary>
        public override void Init()
        {
            base.Init();

            MTBRTCtrlMDSController mdsController = null;
            MTBRTCtrlDeviceMDS mdsDevice = ((MTBRTCtrlDeviceLaserModuleLSM880)LaserModule.Device).MDSDevice;
            if (null != mdsDevice)
            {
                mdsController = mdsDevice.Controller;
            }

            if (null != mdsController)
            {
                // Lookup the corresponding channel
                for (int i = 0; i < mdsController.Channels.Length; i++)
                {
                    // The first channel whose line ID matches wins; later duplicates are ignored
                    // because of the `break`.
                    if (mdsController.Channels[i].MDSLineId == m_MDSLineId)
                    {
                        m_MDSChannel = mdsController.Channels[i];
                        break;
                    }
                }
            }

            // Use available mds settings:
            if (null != MDSChannel)
            {
                // The MDS line's frequency limits replace whatever range the base `Init` set, so
                // the range follows the hardware.
                m_MinFrequency = MDSChannel.MinFrequency;
                m_MaxFrequency = MDSChannel.MaxFrequency;
            }
        }

        /// <summary>
        /// Copies the live frequency and power from an available MDS line into the cache before the
        /// base runs, so the base works with the hardware's current state instead of defaults.
        /// </summary>
        public override bool FinishInitialization()
        {
            // Initialize the current frequency setting from mds line:
            if (null != MDSChannel)
            {
                if (MDSChannel.IsAvailable)
                {
                    m_Frequency = MDSChannel.Frequency;
                    m_Power = MDSChannel.Power;
                }
            }

            return base.FinishInitialization();
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }

    /// <summary>
    /// AOTF unit that links laser lines to AOTF channels, either from fixed XML channel numbers
    /// when no MDS controller exists or from the MDS hardware's frequencies.
    /// </summary>
    public class MTBRTCtrlAOTFLsmMds : MTBRTCtrlAOTF
    {
        /// <summary>
        /// Taken from the laser module's MDS device in `Init`; null selects emulator-mode
        /// allocation in `FinishInitialization`.
        /// </summary>
        protected MTBRTCtrlMDSController m_MDSController;

        public MTBRTCtrlAOTFLsmMds(MTBRTCtrlLaserModule laserModule)
            : base(laserModule)
        {
            m_MDSController = null;
        }

        public MTBRTCtrlMDSController MDSController
        {
            get { return m_MDSController; }
        }

        public override void Init()
        {
            base.Init();

            MTBRTCtrlDeviceMDS mdsDevice = ((MTBRTCtrlDeviceLaserModuleLSM880)LaserModule.Device).MDSDevice;
            if (null != mdsDevice)
            {
                m_MDSController = mdsDevice.Controller;
            }
        }

        /// <summary>
        /// Runs only if the base succeeds. Afterwards every bound laser line gets a 1-based
        /// allocation index in list order. For example, with lines A bound, B unbound and C bound,
        /// A gets 1 and C gets 2, while B keeps whatever index it had.
        /// </summary>
        public override bool FinishInitialization()
        {
            if (!base.FinishInitialization())
            {
                return false;
            }

            if (m_MDSController == null)
            {
                // MDS emulator mode:
                // ------------------
                // We initialize the fixed channel allocation here. This
                // should be the default way to control the AOTF in MDS emulator.
                m_fixedChannelAllocation = new System.Collections.Generic.SortedList<string, int>();
                // Each line with a nonzero configured channel is bound to every AOTF channel with
                // that ID. `SortedList.Add` throws if a BeamID is added twice, so each configured
                // ID must match exactly one channel.
                for (var i = 0; i < m_AOTFLaserLines.Count; i++)
                {
                    MTBRTCtrlAOTFLaserLine laserLine = m_AOTFLaserLines[i];
                    if (laserLine.Channel != 0)
                    {
                        // find a mathing AOTF Channel
                        for (var j = 0; j < m_AOTFChannels.Count; j++)
                        {
                            if (m_AOTFChannels[j].AOTFChannelId == laserLine.Channel)
                            {
                                m_fixedChannelAllocation.Add(laserLine.BeamID, m_AOTFChannels[j].AOTFChannelId);
                                // assign
                                m_AOTFChannels[j].SetAOTFLaserLine(laserLine, MTBOnOff.Off, 0);
                                laserLine.AOTFChannel = m_AOTFChannels[j];
                            }
                        }
                    }
                }
            }
            else
            {
                // MDS hardware mode:
                // ------------------
                // We are using mds hardware. In this case prefer dynamic
                // channel allocation with the aotf frequency.
                if (m_MDSController.IsControllable)
                {
                    // Try to allocate dynamically (by the aotf frequency):
                    for (var i = 0; i < m_AOTFLaserLines.Count; i++)
                    {
                        // First pass: each unbound line takes the first free channel whose current
                        // hardware frequency the line recognizes as its own, so allocations
                        // already on the device are kept.
                        if (m_AOTFLaserLines[i].AOTFChannel == null)
                        {
                            for (var j = 0; j < m_AOTFChannels.Count; j++)
                            {
                                if ((m_AOTFChannels[j].AOTFLaserLine == null) &&
                                    (m_AOTFLaserLines[i].IsMyAOTFFrequency(m_AOTFChannels[j].Frequency)))
                                {
                                    m_AOTFChannels[j].SetAOTFLaserLine(m_AOTFLaserLines[i], MTBOnOff.Off, 0);
                                    m_AOTFLaserLines[i].AOTFChannel = m_AOTFChannels[j];
                                    break;
                                }
                            }
                        }
                    }

                    // Fixed allocation is built only if every line can get its own channel. With
                    // more lines than channels, only the frequency matches from the first pass
                    // remain.
                    if (m_AOTFLaserLines.Count <= m_AOTFChannels.Count)
                    {
                        // There are at least as many AOTF channels as laser lines, so we can fix the
                        // allocation due to the configuration file of each laser line:
                        m_fixedChannelAllocation = new System.Collections.Generic.SortedList<string, int>();

                        // rescue preallocated beamlines, since some beamlines use the same frequeny setting on os different channels
                        for (int i = 0; i < m_AOTFLaserLines.Count; i++)
                        {
                            // Lines bound in the first pass are recorded first, keyed by BeamID.
                            if (null != m_AOTFLaserLines[i].AOTFChannel)
                            {
                                m_fixedChannelAllocation.Add(m_AOTFLaserLines[i].BeamID, m_AOTFLaserLines[i].AOTFChannel.AOTFChannelId);
                            }
                        }

                        // Second pass: lines still unbound try the free channel whose ID equals
                        // their configured `Channel`.
                        if (m_fixedChannelAllocation.Count < m_AOTFLaserLines.Count)
                        {
                            // assign a AOTF channel specified in xml
                            for (var i = 0; i < m_AOTFLaserLines.Count; i++)
                            {
                                if (m_AOTFLaserLines[i].AOTFChannel == null)
                                {
                                    for (var j = 0; j < m_AOTFChannels.Count; j++)
                                    {
                                        if ((m_AOTFChannels[j].AOTFLaserLine == null) && (m_AOTFChannels[j].AOTFChannelId
                                            == m_AOTFLaserLines[i].Channel))
                                        {
                                            m_fixedChannelAllocation.Add(m_AOTFLaserLines[i].BeamID, m_AOTFChannels[j].AOTFChannelId);
                                            m_AOTFChannels[j].SetAOTFLaserLine(m_AOTFLaserLines[i], MTBOnOff.Off, 0);
                                            m_AOTFLaserLines[i].AOTFChannel = m_AOTFChannels[j];
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // if not all laser lines are assigned, we assign the unassigned laser lines to free channels
                        if (m_fixedChannelAllocation.Count < m_AOTFLaserLines.Count)
                        {
                            // assign unbinded laserlines
                            for (var i = 0; i < m_AOTFLaserLines.Count; i++)
                            {
                                // look for not bounded laser lines
                                if (m_AOTFLaserLines[i].AOTFChannel == null)
                                {
                                    // bind to any channel
                                    for (var j = 0; j < m_AOTFChannels.Count; j++)
                                    {
                                        if ((m_AOTFChannels[j].AOTFLaserLine == null))
                                        {
                                            m_fixedChannelAllocation.Add(m_AOTFLaserLines[i].BeamID, m_AOTFChannels[j].AOTFChannelId);
                                            m_AOTFChannels[j].SetAOTFLaserLine(m_AOTFLaserLines[i], MTBOnOff.Off, 0);
                                            m_AOTFLaserLines[i].AOTFChannel = m_AOTFChannels[j];
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // We can now set the control mode to "software MDS" to provide normal access:
                    m_MDSController.SetControlMode(MTBAOTFControlMode.Software);
                }
            }

            // Set the allocation index (order):
            int index = 1;
            // Lines without a channel are skipped and do not consume an index number.
            for (var i = 0; i < m_AOTFLaserLines.Count; i++)
            {
                if (m_AOTFLaserLines[i].AOTFChannel != null)
                {
                    m_AOTFLaserLines[i].CurrentSetting.AllocationIndex = index++;
                }
            }

            return true;
        }
    }

    public class MTBRTCtrlBigSwitch : MTBRTCtrlCan29StandAloneFilterChangerLSM
    {
        public MTBRTCtrlBigSwitch(MTBCtrlDevice device)
            : base(device)
        {
        }
    }

    /// <summary>
    /// Relay whose hardware positions 0–2 are exposed to MTB as positions 1–3, a shift of one in
    /// each direction.
    /// </summary>
    public class MTBRTCtrlArgonLaserStateRelais : MTBRTCtrlCan29StandAloneRelais
    {
        public MTBRTCtrlArgonLaserStateRelais(MTBCtrlDevice device)
            : base(device)
        {
        }

        // MTB_Argon_Laser_State_Relais (him) resided at positon 1
        // MTB_Argon_Laser_State_Relais (mtb must use position 2 in case of there is a filter changer, which resides on position 1
        // In case both are used by mtb xmls we need to convert the position.
        protected override int ConvertHwPositionToMtb(int position)
        {
            // Accepts hardware positions 0 to 2 only and throws otherwise. For example, hardware 1
            // maps to MTB 2, the slot left free next to a filter changer at position 1.
            if (position < 0 || position > 2)
            {
                throw new ArgumentOutOfRangeException();
            }

            return position + 1;
        }

        // MTB_Argon_Laser_State_Relais (him) resided at positon 1
        // MTB_Argon_Laser_State_Relais (mtb must use position 2 in case of there is a filter changer, which resides on position 1
        // In case both are used by mtb xmls we need to convert the position.
        protected override int ConvertMtbPositionToHw(int position)
        {
            // Inverse of `ConvertHwPositionToMtb`: MTB positions 1 to 3 become 0 to 2. For
            // example, 2 becomes 1, and 0 or 4 throws.
            if (position < 1 || position > 3)
            {
                throw new ArgumentOutOfRangeException();
            }

            return position - 1;
        }
    }

    /// <summary>
    /// Calibrated zoom servo that loads or creates its calibration from the calibration file
    /// directory at startup and sends the first linear table to the control unit.
    /// </summary>
    public class MTBRTCtrlAiryscanZoomMag : MTBRTCtrlStandAloneCalibratedServoLSM, IMTBCalibration
    {
        private readonly MTBRTAiryscanZoomMagCalibration calibrationObject = new MTBRTAiryscanZoomMagCalibration();

        public MTBRTCtrlAiryscanZoomMag(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// The calibration is sent only if the directory is found, the load or create succeeds and
        /// the data can be read. Otherwise the base initialization still runs with no calibration
        /// sent.
        /// </summary>
        public override bool FinishInitialization()
        {
            if (MTBRTCalibrationHelper.FindCalibrationFilesDirectory(this, out var calibrationFilesDirectory))
            {
                if (calibrationObject.LoadOrCreateCalibration(calibrationFilesDirectory, ID, null) == true)
                {
                    if (calibrationObject.GetCalibration(out var calibrationData) == true)
                    {
                        SendCalibrationToHardware(calibrationData);
                    }
                }
            }

            return base.FinishInitialization();
        }

        /// <summary>
        /// Always reports success, so the base class raises no motorization error for this servo
        /// whatever the status word holds.
        /// </summary>
        protected override bool CheckMotorization(ushort stat)
        {
            // suppress error check
            return true;
        }

        #region IMTBCalibration

        public bool IsCalibrated()
        {
            if (calibrationObject == null)
            {
                return false;
            }

            return calibrationObject.IsCalibrated();
        }

        /// <summary>
        /// Passes an empty serial number to the overload that takes one.
        /// </summary>
        public bool GetCalibration(out MTBRTCalibration calibrationData)
        {
            return GetCalibration(out calibrationData, string.Empty);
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

        /// <summary>
        /// Sets the calibration data
        /// </summary>
        /// <param name="calibrationData">The calibration data</param>
        /// <returns>True on success, false otherwise</returns>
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

        /// <summary>
        /// Forwards to the calibration object's own default generation for the given serial number.
        /// </summary>
        public bool GenerateStandardCalibrationData(string serialNumber)
        {
            if (calibrationObject == null)
            {
                return false;
            }

            return calibrationObject.GenerateStandardCalibrationData(serialNumber);
        }

        /// <summary>
        /// Rejects a null or empty list. Only index 0 is sent, and only when it is a simple in/out
        /// table; if it is another type, nothing is sent and true is still returned.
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

            // Send Calibration to CU
            if (calibrationData.CalibrationList[0] is MTBRTCalibrationListSimpleInOut)
            {
                SetCalibrationDatas(calibrationData.CalibrationList[0] as MTBRTCalibrationListSimpleInOut);
            }

            return true;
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

    public class MTBRTCtrlCollimator : MTBRTCtrlStandAloneServoLSM, IMTBRTCollimator
    {
        public MTBRTCtrlCollimator(MTBCtrlDevice device) :
            base(device)
        {
        }
    }

    /// <summary>
    /// Base for laser-module devices that contain an LVDS bus. It records an attached MDS device
    /// and answers firmware and identity queries from its CAN 2.9 device when one exists.
    /// </summary>
    public abstract class MTBRTCtrlDeviceLaserModuleLSM880 : MTBRTCtrlLVDSContainerDevice
    {
        private MTBRTSimBase m_SimulationDevice;

        protected MTBRTCtrlDeviceLaserModuleLSM880(MTBCtrlRoot root) :
            base(root)
        {
            // Both application-name fields are set to the same literal here; the base class reads
            // them, and the getters below use them only when no CAN 2.9 device exists.
            m_ApplicationName = "VM800";
            m_ApplicationNameDefine = "VM800";
        }

        #region  MTBRTCtrlDeviceLaserModulesLSM880 override & overload

        /// <summary>
        /// Set only by `InitSlaveDevice`. The AOTF classes read it during their `Init`, so it stays
        /// null if no MDS slave was registered first.
        /// </summary>
        public MTBRTCtrlDeviceMDS MDSDevice { get; protected set; }

        /// <summary>
        /// An MDS device is captured and accepted here without passing it to the base class. Every
        /// other device type goes through the base handling.
        /// </summary>
        protected override bool InitSlaveDevice(IMTBDevice device)
        {
            if (device is MTBRTCtrlDeviceMDS)
            {
                MDSDevice = (MTBRTCtrlDeviceMDS)device;
                return true;
            }
            return base.InitSlaveDevice(device);
        }
        #endregion  MTBRTCtrlDeviceLaserModulesLSM880 override & overload

        /// <summary>
        /// Reads hardware through the CAN 2.9 device only if no configuration change is already
        /// flagged. Returns true only when that device exists and reports no change; a missing
        /// device counts as a changed configuration.
        /// </summary>
        protected override bool InitDeviceFromHardware()
        {
            // check device access
            if (Can29Device != null)
            {
                if (!Can29Device.ConfigurationHasChanged)
                {
                    Can29Device.InitFromHardware();
                }
                if (Can29Device.ConfigurationHasChanged)
                {
                    ConfigurationHasChanged = true;
                }
            }
            else
            {
                ConfigurationHasChanged = true;
            }

            // return true only if someone has succesfully retrieved information
            return !ConfigurationHasChanged;
        }

        /// <summary>
        /// A changed configuration clears the exclusive-access flag before the base runs, so the
        /// device is then reported without exclusive access.
        /// </summary>
        public override bool FinishInitialization()
        {
            if (ConfigurationHasChanged)
            {
                m_Accessibility = m_Accessibility & (~MTBAccessibility.EX___ACCESS);          // new: no access possible
            }

            if (!base.FinishInitialization())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The XML node is not used; each call creates a new simulation device, which the
        /// `SimulationDevice` property then returns, and it is null until this runs.
        /// </summary>
        protected override void CreateSimulationDevice(XmlNode node)
        {
            m_SimulationDevice = new MTBRTSimBase();
        }

        public override IMTBSimDevice SimulationDevice
        {
            get { return m_SimulationDevice; }
        }

        /// <summary>
        /// Returns application name of embedded software.
        /// </summary>
        /// <returns></returns>
        public override string GetApplicationName()
        {
            if (Can29Device != null)
            {
                return Can29Device.GetApplicationName();
            }
            return base.GetApplicationName();
        }

        /// <summary>
        /// Returns application version of embedded software.
        /// </summary>
        /// <returns></returns>
        public override string GetApplicationVersion()
        {
            if (Can29Device != null)
            {
                return Can29Device.GetApplicationVersion();
            }
            return base.GetApplicationVersion();
        }

        /// <summary>
        /// Returns application date of embedded software.
        /// </summary>
        /// <returns></returns>
        public override string GetApplicationDate()
        {
            if (Can29Device != null)
            {
                return Can29Device.GetApplicationDate();
            }
            return base.GetApplicationDate();
        }

        /// <summary>
        /// Returns BIOS name of embedded software.
        /// </summary>
        /// <returns></returns>
        public override string GetBIOSName()
        {
            if (Can29Device != null)
            {
                return Can29Device.GetBIOSName();
            }
            return base.GetBIOSName();
        }

        /// <summary>
        /// Returns BIOS version of embedded software.
        /// </summary>
        /// <returns></returns>
        public override string GetBIOSVersion()
        {
            if (Can29Device != null)
            {
                return Can29Device.GetBIOSVersion();
            }
            return base.GetBIOSVersion();
        }

        /// <summary>
        /// Returns BIOS date of embedded software.
        /// </summary>
        /// <returns></returns>
        public override string GetBIOSDate()
        {
            if (Can29Device != null)
            {
                return Can29Device.GetBIOSDate();
            }
            return base.GetBIOSDate();
        }

        /// <summary>
        /// Returns CPU type.
        /// </summary>
        /// <param name="subBus">Set true, if you want information about this CPU or false, if you want information about the device on servo CAN.</param>
        /// <returns>CPU type on embedded devices (f.i. MC68334, MC68008...), empty String if not available</returns>
        public override string GetCPUType(bool subBus)
        {
            if (Can29Device != null)
            {
                return Can29Device.GetCPUType(subBus);
            }
            return base.GetCPUType(subBus);
        }

        /// <summary>
        /// Returns serial number (from CAN header). Overwrite of MTBCtrlDevice.GetSerialNumber():
        /// This methode calls the one from Can 2.9
        /// </summary>
        /// <returns>Serial number, empty String if not available</returns>
        public override string GetSerialNumber()
        {
            if (Can29Device != null)
            {
                return Can29Device.GetSerialNumber();
            }
            return base.GetSerialNumber();
        }

        /// <summary>
        /// Logs at debug level, then always calls the base `Dispose` from `finally`, even if
        /// logging throws and the `catch` returns.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("Dispose - MTBRTCtrlDeviceLSM880");
                }
            }
            catch
            {
                return;
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }

    /// <summary>
    /// Laser-module variant that adds nothing to the shared LSM880 behaviour.
    /// </summary>
    public class MTBRTCtrlDeviceLaserModuleV : MTBRTCtrlDeviceLaserModuleLSM880
    {
        public MTBRTCtrlDeviceLaserModuleV(MTBCtrlRoot root) :
            base(root)
        {
        }
    }

    /// <summary>
    /// Laser-module variant that, like the one above, uses the shared behaviour unchanged.
    /// </summary>
    public class MTBRTCtrlDeviceLaserModuleRGB : MTBRTCtrlDeviceLaserModuleLSM880
    {
        public MTBRTCtrlDeviceLaserModuleRGB(MTBCtrlRoot root) :
            base(root)
        {
        }
    }

    /// <summary>
    /// Plain device container for laser modules with no behaviour of its own beyond
    /// `MTBCtrlDevice`.
    /// </summary>
    public class MTBRTCtrlDeviceLaserModulesLSM880 : MTBCtrlDevice
    {
        public MTBRTCtrlDeviceLaserModulesLSM880(MTBCtrlRoot root) :
            base(root)
        {
        }
    }
}
