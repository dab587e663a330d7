// Replacement of the maker's API assembly: the calibration data of an AOTF, one value per laser
// wavelength.
namespace ZENLELIO.MTB.Api
{
    using System.Collections.Generic;

    public class MTBRTCalibrationListAotfLines
    {
        public MTBRTCalibrationListAotfLines()
        {
            Values = new List<MTBRTCalibrationListAotfLineValue>();
        }

        public List<MTBRTCalibrationListAotfLineValue> Values { get; set; }
    }

    /// <summary>
    /// The AOTF frequency and power for one wavelength.
    /// </summary>
    public class MTBRTCalibrationListAotfLineValue
    {
        public double WaveLength { get; set; }

        public double Frequency { get; set; }

        public double Power { get; set; }
    }
}
