// Replacement of the maker's API assembly: the mark of the spectral (Quasar) meta detector.
namespace ZENLELIO.MTB.Api
{
    public interface IMTBRTMetaDetectorQuasar : IMTBRTDetector
    {
    }
}
