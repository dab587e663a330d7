// Replacement of the maker's API assembly: the kind of detectors an RT detector group holds.
namespace ZENLELIO.MTB.Api
{
    public enum MTBRTDetectorGroupType
    {
        None,
    }
}
