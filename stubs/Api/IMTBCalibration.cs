// Replacement of the maker's API assembly: what the host calls on a calibrated component.
namespace ZENLELIO.MTB.Api
{
    public interface IMTBCalibration
    {
        bool IsCalibrated();

        bool GetCalibration(out MTBRTCalibration calibrationData);

        bool GetCalibration(out MTBRTCalibration calibrationData, string serialNumber);

        bool SetCalibration(MTBRTCalibration calibrationData);

        bool SetCalibration(MTBRTCalibration calibrationData, string serialNumber);

        bool GenerateStandardCalibrationData(string serialNumber);

        bool SendCalibrationToHardware(MTBRTCalibration calibrationData);

        bool StoreToFile();

        bool ReloadFromFile();

        bool ReloadFromHardware();
    }
}
