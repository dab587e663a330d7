// Replacement of the maker's API assembly: the argon laser's power and tube current.
namespace ZENLELIO.MTB.Api
{
    public interface IMTBRTLaserArgon
    {
        int MaxCurrentMilliAmpere { get; }

        int MaxPowerMilliWatts { get; }

        int NominalPowerMilliWatts { get; }

        [System.Obsolete]
        int OptimalTubeCurrentMilliAmpere { get; }

        bool SetPowerMilliWatts(int power);

        int GetPowerMilliWatts();

        bool SetTubeCurrentMilliAmpere(int amperage);

        int GetTubeCurrentMilliAmpere();
    }
}
