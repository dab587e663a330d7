// Replacement of the maker's API assembly: the mark of a detector component.
namespace ZENLELIO.MTB.Api
{
    public interface IMTBRTDetector : IMTBComponent
    {
    }
}
