// Replacement of the maker's API assembly: the calibration list of the channels of a meta
// detector, the null offset and gain correction of each input channel.
namespace ZENLELIO.MTB.Api
{
    using System.Collections.Generic;

    public class MTBRTCalibrationListMetaDetector
    {
        public MTBRTCalibrationListMetaDetector()
        {
            Values = new List<MTBRTCalibrationListMetaDetectorValue>();
        }

        public List<MTBRTCalibrationListMetaDetectorValue> Values { get; set; }
    }

    public class MTBRTCalibrationListMetaDetectorValue
    {
        public int InputChannelNo { get; set; }

        public double NullOffset { get; set; }

        public double GainCorrection { get; set; }
    }
}
