namespace ZENLELIO.MTB.MicControl.Calibration
{
    using System.IO;

    /// <summary>
    /// A component that names its own calibration directory.
    /// </summary>
    public interface ISupportsCalibrationDirectory
    {
        string CalibrationDirectory { get; }
    }

    public static class MTBRTCalibrationHelper
    {
        /// <summary>
        /// The calibration directory of a component: its own one when it names one (relative to the
        /// configuration's), else the configuration's. The directory is created when missing.
        /// </summary>
        public static bool FindCalibrationFilesDirectory(MTBCtrlComponent component, out string directory)
        {
            directory = component.Device.Root.CalibrationDirectory;
            ISupportsCalibrationDirectory own = component as ISupportsCalibrationDirectory;
            if (own != null && !string.IsNullOrEmpty(own.CalibrationDirectory))
            {
                directory = Path.Combine(directory, own.CalibrationDirectory);
            }

            try
            {
                Directory.CreateDirectory(directory);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
