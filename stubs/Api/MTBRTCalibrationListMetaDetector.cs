// Replacement of the maker's API assembly: the calibration list of the channels of a meta
// detector.
namespace ZENLELIO.MTB.Api
{
    public class MTBRTCalibrationListMetaDetector
    {
    }
}
