// Stand-in for the detector electronics: a meta detector (spectral detector array) keeps its
// high-voltage overload bit and the calibration it was sent; a detector channel keeps the null
// offset, gain correction, digital gain and digital offset values it was sent. Each is registered
// under the unique name of its component, so that tests reach it.
namespace ZENLELIO.MTB.StandIns
{
    using System.Collections.Generic;
    using ZENLELIO.MTB.Api;

    public class DetectorStandIn
    {
        private static readonly Dictionary<string, DetectorStandIn> s_Detectors = new Dictionary<string, DetectorStandIn>();

        private DetectorStandIn()
        {
            GainCorrection = 1.0;
            DigitalGain = 1.0;
        }

        public bool HVOverload { get; set; }

        /// <summary>
        /// The calibration it was sent; null until one is sent.
        /// </summary>
        public MTBRTCalibration Calibration { get; set; }

        public double NullOffset { get; set; }

        public double GainCorrection { get; set; }

        public double DigitalGain { get; set; }

        /// <summary>
        /// The four digital offset values it was sent; null until they are sent.
        /// </summary>
        public double[] DigitalOffset { get; set; }

        /// <summary>
        /// The stand-in of the named detector; one never reached before is created without
        /// overload, with null offset 0 and gain correction and digital gain 1.
        /// </summary>
        public static DetectorStandIn Get(string name)
        {
            lock (s_Detectors)
            {
                DetectorStandIn detector;
                if (!s_Detectors.TryGetValue(name, out detector))
                {
                    detector = new DetectorStandIn();
                    s_Detectors.Add(name, detector);
                }
                return detector;
            }
        }
    }
}
