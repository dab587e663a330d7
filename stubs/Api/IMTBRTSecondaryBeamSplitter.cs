// Replacement of the maker's API assembly: a secondary beam splitter, which names the components
// that follow it in the transmitted and in the reflected light.
namespace ZENLELIO.MTB.Api
{
    public interface IMTBRTSecondaryBeamSplitter : IMTBComponent
    {
        string GetTransmissionSuccessorID();

        string GetReflectedSuccessorID();
    }
}
