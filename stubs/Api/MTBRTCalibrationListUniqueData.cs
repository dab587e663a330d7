// Replacement of the maker's API assembly: a calibration list of named values.
namespace ZENLELIO.MTB.Api
{
    using System.Collections.Generic;

    /// <summary>
    /// Named values of a calibration, each kept as a string and parsed by its reader.
    /// </summary>
    public class MTBRTCalibrationListUniqueData
    {
        public MTBRTCalibrationListUniqueData()
        {
            CalibrationUniqueDataValues = new List<MTBRTCalibrationUniqueDataValue>();
        }

        public List<MTBRTCalibrationUniqueDataValue> CalibrationUniqueDataValues { get; set; }

        /// <summary>
        /// The value of the first entry with the key; false (and null) when there is none.
        /// </summary>
        public bool GetValue(string key, out string value)
        {
            MTBRTCalibrationUniqueDataValue entry = CalibrationUniqueDataValues.Find(v => v.Key == key);
            value = entry == null ? null : entry.Value;
            return entry != null;
        }
    }

    public class MTBRTCalibrationUniqueDataValue
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
