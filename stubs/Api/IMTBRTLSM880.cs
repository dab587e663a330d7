// Replacement of the maker's API assembly: the marker of the LSM880 scanner component.
namespace ZENLELIO.MTB.Api
{
    public interface IMTBRTLSM880 : IMTBComponent
    {
    }
}
