// Replacement of the maker's API assembly: the calibration data of the beam-shift compensator,
// the steps of both axes for each main beam splitter position.
namespace ZENLELIO.MTB.Api
{
    using System.Collections.Generic;

    public class MTBRTCalibrationListBeamshift
    {
        public MTBRTCalibrationListBeamshift()
        {
            Values = new List<MTBRTCalibrationListBeamshiftValue>();
        }

        public List<MTBRTCalibrationListBeamshiftValue> Values { get; set; }
    }

    public class MTBRTCalibrationListBeamshiftValue
    {
        public int MbsPosition { get; set; }

        public int XSteps { get; set; }

        public int YSteps { get; set; }
    }
}
