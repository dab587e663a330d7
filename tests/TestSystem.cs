namespace ZENLELIO.MTB.Tests
{
    using System;
    using System.IO;
    using System.Xml;
    using ZENLELIO.MTB.MicControl;

    /// <summary>
    /// Loads a configuration given as the inner XML of &lt;System&gt; through MTBCtrlRoot, with its
    /// calibration files in a new temporary directory.
    /// </summary>
    internal static class TestSystem
    {
        /// <summary>
        /// A directory given (a root's CalibrationDirectory) keeps the calibration files of a run before.
        /// </summary>
        public static MTBCtrlRoot Load(string devices, string previousDevices = null, string calibrationDirectory = null)
        {
            string directory = calibrationDirectory != null ? Path.GetDirectoryName(calibrationDirectory)
                               : Path.Combine(Path.GetTempPath(), "mtbtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            MTBCtrlRoot root = new MTBCtrlRoot();
            root.Load(Document(devices), previousDevices == null ? null : Document(previousDevices), directory);
            return root;
        }

        public static MTBCtrlRoot Start(string devices, string calibrationDirectory = null)
        {
            MTBCtrlRoot root = Load(devices, null, calibrationDirectory);
            root.Initialize();
            return root;
        }

        private static XmlDocument Document(string devices)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<System CalibrationDirectory=\"Calibration\">" + devices + "</System>");
            return doc;
        }
    }
}
