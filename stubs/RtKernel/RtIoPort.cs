// Stands in for an RT-IO object of the real-time electronics (a trigger line, a switch, a DAC
// output, an ADC input, a detector group). It keeps its value, its range and its detector type.
// The objects are found by RT id; configuring an id that exists keeps its value.
namespace ZENLELIO.MTB.MTBRT.Kernel
{
    using System.Collections.Generic;

    public class RtIoPort
    {
        private static readonly Dictionary<string, RtIoPort> s_Ports = new Dictionary<string, RtIoPort>();

        private RtIoPort(string id)
        {
            ID = id;
        }

        public string ID { get; private set; }

        public double Value { get; set; }

        public double MinValue { get; set; }

        public double MaxValue { get; set; }

        public ZENLELIO.MTB.Api.MTBRTDetectorGroupType DetectorType { get; set; }

        /// <summary>
        /// The object with this RT id, created when the electronics has none yet.
        /// </summary>
        public static RtIoPort Configure(string id)
        {
            RtIoPort port;
            if (!s_Ports.TryGetValue(id, out port))
            {
                port = new RtIoPort(id);
                s_Ports.Add(id, port);
            }
            return port;
        }

        /// <summary>
        /// The object with this RT id; null when none was configured.
        /// </summary>
        public static RtIoPort Find(string id)
        {
            RtIoPort port;
            return s_Ports.TryGetValue(id, out port) ? port : null;
        }
    }
}
