/*
 * Runs a zoom-magnification calibration through its whole life in a fresh temporary directory. It
 * is created from defaults on first load, then edited through GetCalibration and SetCalibration,
 * and stored. A second instance reads it back, a second serial number is added to the same file,
 * and a file that cannot be parsed is finally refused.
 */
namespace ZENLELIO.MTB.Tests
{
    using System;
    using System.IO;
    using Xunit;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControl;

    public class CalibrationTests
    {
        /// <summary>
        /// Each call makes a new folder named with a 32-digit GUID, so a run never finds a
        /// ZoomMag.xml left by an earlier test.
        /// </summary>
        private static string NewDirectory()
        {
            string directory = Path.Combine(Path.GetTempPath(), "mtbcal-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        [Fact]
        public void CalibrationIsCreatedFromDefaultsStoredAndLoadedBack()
        {
            string directory = NewDirectory();
            var created = new MTBRTAiryscanZoomMagCalibration();
            // An instance that has loaded nothing converts any focal distance to 0.
            Assert.Equal(0.0, created.GetMagnificationFromFocalDistance(677.5));
            Assert.True(created.LoadOrCreateCalibration(directory, "ZoomMag", null));
            Assert.True(File.Exists(Path.Combine(directory, "ZoomMag.xml")));
            Assert.True(created.IsCalibrated());
            // 7875 lies on the straight line through 55→750 and 1300→15000, the table the zoom
            // test reads from the servo: 750 + (677.5 − 55) · 14250 / 1245 = 7875.
            Assert.Equal(7875.0, created.GetMagnificationFromFocalDistance(677.5), 6);
            Assert.Equal(677.5, created.GetFocalDistanceFromMagnification(7875.0), 6);

            MTBRTCalibration data;
            Assert.True(created.GetCalibration(out data, ""));
            var curve = (MTBRTCalibrationListSimpleInOut)data.CalibrationList[0];
            // Both edited points, 100→1200 and 1300→15600, lie on output = 12 · input, so the
            // reloaded linear curve maps 1200 to 14400.
            curve.CalibrationDataList[0] = new MTBRTCalibrationListSimpleInOutValue(100.0, 1200.0);
            curve.CalibrationDataList[1].Output = 1300.0 * 12;
            Assert.True(created.SetCalibration(data, ""));
            Assert.True(created.StoreToFile());

            var loaded = new MTBRTAiryscanZoomMagCalibration();
            Assert.True(loaded.LoadOrCreateCalibration(directory, "ZoomMag", null));
            Assert.Equal(1200.0 * 12, loaded.GetMagnificationFromFocalDistance(1200.0), 6);
            Assert.True(loaded.GetCalibration(out data));
            // Loaded with a null serial number, the entry is stored under an empty one.
            Assert.Equal("", data.SerialNumber);
            Assert.Equal("1.0.1.0", data.CalibrationInformation.StructureVersion);
            Assert.Equal(enumCalibrationIterpolationMode.Linear, ((MTBRTCalibrationListSimpleInOut)data.CalibrationList[0]).Interpolation);

            // another serial number gets its own defaults in the same file
            var other = new MTBRTAiryscanZoomMagCalibration();
            Assert.True(other.LoadOrCreateCalibration(directory, "ZoomMag", "SN2"));
            Assert.Equal(7875.0, other.GetMagnificationFromFocalDistance(677.5), 6);
            Assert.True(loaded.ReloadFromFile());
            Assert.Equal(1200.0 * 12, loaded.GetMagnificationFromFocalDistance(1200.0), 6);

            File.WriteAllText(Path.Combine(directory, "ZoomMag.xml"), "<broken");
            // A file that cannot be parsed makes loading return false instead of writing new
            // defaults.
            Assert.False(new MTBRTAiryscanZoomMagCalibration().LoadOrCreateCalibration(directory, "ZoomMag"));
        }
    }
}
