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
        public static MTBCtrlRoot Load(string devices, string previousDevices = null)
        {
            string directory = Path.Combine(Path.GetTempPath(), "mtbtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            MTBCtrlRoot root = new MTBCtrlRoot();
            root.Load(Document(devices), previousDevices == null ? null : Document(previousDevices), directory);
            return root;
        }

        public static MTBCtrlRoot Start(string devices)
        {
            MTBCtrlRoot root = Load(devices);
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
