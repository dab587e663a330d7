// Replacement of the maker's simulation assembly: the simulation object a device may hold.
namespace ZENLELIO.MTB.Simulation
{
    public interface IMTBSimDevice
    {
    }

    public class MTBRTSimBase : IMTBSimDevice
    {
    }
}
