// Replacement of the maker's API assembly: the mark of the collimator servo.
namespace ZENLELIO.MTB.Api
{
    public interface IMTBRTCollimator : IMTBComponent
    {
    }
}
