// Replacement of the maker's API assembly: what the host sees of a device and a component.
namespace ZENLELIO.MTB.Api
{
    public interface IMTBComponent
    {
        string ID { get; }

        string Name { get; }

        bool StartMonitoring(string clientID);

        bool StopMonitoring(string clientID);
    }

    public interface IMTBDevice
    {
        string ID { get; }

        string Name { get; }

        int GetComponentCount();

        IMTBComponent GetComponent(int index);

        IMTBComponent GetComponent(string id);

        int GetComponentCountFullConfig();

        IMTBComponent GetComponentFullConfig(int index);

        IMTBComponent GetComponentFullConfig(string id);
    }
}
