// Replacement of the maker's API assembly: the identity of the whole system.
namespace ZENLELIO.MTB.Api
{
    public interface IMTBRTSystemIdentification
    {
        string SystemSerialNumber { get; }

        string SystemName { get; }
    }
}
