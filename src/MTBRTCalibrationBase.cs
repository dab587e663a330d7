namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Serialization;
    using log4net;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// The calibration of a component, kept in the file "&lt;ID&gt;.xml" of its calibration directory
    /// (the XML serialization of MTBRTCalibrations: one calibration per serial number). A subclass
    /// builds the default data (GenerateDefaultValues) and upgrades data of an older structure
    /// version (ConvertVersion). Every calibration list class (named MTBRTCalibrationList...) of
    /// the API or of this assembly can be stored.
    /// </summary>
    public abstract class MTBRTCalibrationBase
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static XmlSerializer s_Serializer;

        private string m_FilePath;

        private string m_SerialNumber;

        /// <summary>
        /// All calibrations of the file.
        /// </summary>
        protected MTBRTCalibrations Calibrations { get; private set; }

        /// <summary>
        /// The calibration of the selected serial number.
        /// </summary>
        protected MTBRTCalibration CurrentCalibration { get; private set; }

        /// <summary>
        /// True when CurrentCalibration holds loaded or generated data.
        /// </summary>
        protected bool IsInitialized { get; set; }

        /// <summary>
        /// Fills CurrentCalibration with the default data of the serial number (after selecting it
        /// with GetCalibrationForSerialNumber).
        /// </summary>
        protected abstract bool GenerateDefaultValues(string serialNumber);

        /// <summary>
        /// Brings CurrentCalibration to the latest structure version; true when it changed it.
        /// </summary>
        protected virtual bool ConvertVersion()
        {
            return false;
        }

        /// <summary>
        /// Selects the calibration of the serial number (null is the empty one) as current, adding
        /// an empty one when the file has none.
        /// </summary>
        protected MTBRTCalibration GetCalibrationForSerialNumber(string serialNumber)
        {
            if (Calibrations == null)
            {
                Calibrations = new MTBRTCalibrations();
            }
            if (Calibrations.AvailableCalibrations == null)
            {
                Calibrations.AvailableCalibrations = new List<MTBRTCalibration>();
            }

            MTBRTCalibration calibration = Find(serialNumber);
            if (calibration == null)
            {
                calibration = new MTBRTCalibration { SerialNumber = serialNumber ?? string.Empty };
                Calibrations.AvailableCalibrations.Add(calibration);
            }
            CurrentCalibration = calibration;
            return calibration;
        }

        /// <summary>
        /// Loads the calibration of the serial number from "&lt;id&gt;.xml" in the directory and
        /// converts it to the latest version; without a file, or without an entry for the serial
        /// number, it generates the defaults. A changed calibration is stored. False when the file
        /// cannot be read or the defaults cannot be made.
        /// </summary>
        public bool LoadOrCreateCalibration(string directory, string id, string serialNumber = null)
        {
            m_FilePath = Path.Combine(directory, id + ".xml");
            m_SerialNumber = serialNumber;
            IsInitialized = false;
            if (File.Exists(m_FilePath))
            {
                if (!Read())
                {
                    return false;
                }
                if (Find(serialNumber) != null)
                {
                    return Select(serialNumber);
                }
            }
            else
            {
                Calibrations = new MTBRTCalibrations();
            }

            return GenerateDefaultValues(serialNumber) && StoreToFile();
        }

        public bool IsCalibrated()
        {
            return IsInitialized && CurrentCalibration != null && CurrentCalibration.CalibrationList != null &&
                   CurrentCalibration.CalibrationList.Length > 0;
        }

        public bool GetCalibration(out MTBRTCalibration calibrationData)
        {
            calibrationData = IsInitialized ? CurrentCalibration : null;
            return calibrationData != null;
        }

        /// <summary>
        /// The calibration of the serial number; an empty one names the current calibration.
        /// </summary>
        public bool GetCalibration(out MTBRTCalibration calibrationData, string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                return GetCalibration(out calibrationData);
            }
            calibrationData = IsInitialized ? Find(serialNumber) : null;
            return calibrationData != null;
        }

        /// <summary>
        /// Takes the data as the calibration of the serial number (an empty one names the current
        /// calibration) and makes it current; StoreToFile keeps it.
        /// </summary>
        public bool SetCalibration(MTBRTCalibration calibrationData, string serialNumber)
        {
            if (calibrationData == null)
            {
                return false;
            }
            if (string.IsNullOrEmpty(serialNumber))
            {
                serialNumber = CurrentCalibration != null ? CurrentCalibration.SerialNumber : string.Empty;
            }

            MTBRTCalibration old = GetCalibrationForSerialNumber(serialNumber);
            List<MTBRTCalibration> all = Calibrations.AvailableCalibrations;
            all[all.IndexOf(old)] = calibrationData;
            calibrationData.SerialNumber = serialNumber;
            CurrentCalibration = calibrationData;
            IsInitialized = true;
            return true;
        }

        /// <summary>
        /// Replaces the calibration of the serial number with the defaults.
        /// </summary>
        public bool GenerateStandardCalibrationData(string serialNumber)
        {
            return GenerateDefaultValues(serialNumber);
        }

        public bool StoreToFile()
        {
            if (m_FilePath == null || Calibrations == null)
            {
                return false;
            }
            try
            {
                using (StreamWriter writer = new StreamWriter(m_FilePath))
                {
                    Serializer.Serialize(writer, Calibrations);
                }
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
            {
                log.Error("Cannot store the calibration file " + m_FilePath, e);
                return false;
            }
        }

        /// <summary>
        /// Reads the file again and selects the calibration of the serial number it was loaded
        /// with; false when the file or the entry is missing.
        /// </summary>
        public bool ReloadFromFile()
        {
            return m_FilePath != null && File.Exists(m_FilePath) && Read() && Select(m_SerialNumber);
        }

        private MTBRTCalibration Find(string serialNumber)
        {
            if (Calibrations == null || Calibrations.AvailableCalibrations == null)
            {
                return null;
            }
            return Calibrations.AvailableCalibrations.FirstOrDefault(
                c => (c.SerialNumber ?? string.Empty) == (serialNumber ?? string.Empty));
        }

        /// <summary>
        /// Makes the stored calibration of the serial number current and converts it; a converted
        /// calibration is stored.
        /// </summary>
        private bool Select(string serialNumber)
        {
            CurrentCalibration = Find(serialNumber);
            IsInitialized = CurrentCalibration != null;
            if (!IsInitialized)
            {
                return false;
            }
            if (ConvertVersion())
            {
                StoreToFile();
            }
            return true;
        }

        private bool Read()
        {
            try
            {
                using (StreamReader reader = new StreamReader(m_FilePath))
                {
                    Calibrations = (MTBRTCalibrations)Serializer.Deserialize(reader);
                }
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
            {
                log.Error("Cannot read the calibration file " + m_FilePath, e);
                return false;
            }
        }

        /// <summary>
        /// The serializer of the files; it knows the calibration list classes of the API assembly
        /// and of this one.
        /// </summary>
        private static XmlSerializer Serializer
        {
            get
            {
                if (s_Serializer == null)
                {
                    Type[] listTypes = typeof(MTBRTCalibration).Assembly.GetTypes()
                        .Concat(typeof(MTBRTCalibrationBase).Assembly.GetTypes())
                        .Where(t => t.IsPublic && t.IsClass && !t.IsAbstract && !t.IsGenericType &&
                                    t.Name.StartsWith("MTBRTCalibrationList") && t.GetConstructor(Type.EmptyTypes) != null)
                        .ToArray();
                    s_Serializer = new XmlSerializer(typeof(MTBRTCalibrations), listTypes);
                }
                return s_Serializer;
            }
        }
    }
}
