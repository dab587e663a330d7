// Replacement of the maker's API assembly: the calibration data of a component as it is stored in
// its calibration file, one calibration per serial number.
namespace ZENLELIO.MTB.Api
{
    using System.Collections.Generic;

    /// <summary>
    /// The content of one calibration file: the calibrations of every serial number.
    /// </summary>
    public class MTBRTCalibrations
    {
        public List<MTBRTCalibration> AvailableCalibrations { get; set; }
    }

    /// <summary>
    /// The calibration of one serial number: its structure version and its lists (simple in/out,
    /// unique data, ...), read by the owner by index or by type.
    /// </summary>
    public class MTBRTCalibration
    {
        public string SerialNumber { get; set; }

        public MTBRTCalibrationInformation CalibrationInformation { get; set; }

        public object[] CalibrationList { get; set; }
    }

    public class MTBRTCalibrationInformation
    {
        /// <summary>
        /// The version of the data structure, four parts ("1.0.1.0").
        /// </summary>
        public string StructureVersion { get; set; }
    }
}
