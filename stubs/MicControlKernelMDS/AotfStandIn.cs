// Stand-in for the AOTF driver electronics: each AOTF channel input and each line of an MDS
// synthesizer keeps the frequency, power, on/off and intensity it was sent, and each MDS
// controller the control mode it was set to. The registry is static; Reset empties it.
namespace ZENLELIO.MTB.MicControlKernelMDS
{
    using System.Collections.Generic;
    using ZENLELIO.MTB.Api;

    public class AotfStandIn
    {
        private static readonly Dictionary<string, AotfStandIn> s_All = new Dictionary<string, AotfStandIn>();

        /// <summary>
        /// The electronics under this name; created (off, all values 0) on first use.
        /// </summary>
        public static AotfStandIn Get(string name)
        {
            lock (s_All)
            {
                AotfStandIn standIn;
                if (!s_All.TryGetValue(name, out standIn))
                {
                    standIn = new AotfStandIn();
                    s_All.Add(name, standIn);
                }
                return standIn;
            }
        }

        public static void Reset()
        {
            lock (s_All)
            {
                s_All.Clear();
            }
        }

        public double Frequency { get; set; }

        public double Power { get; set; }

        public double Intensity { get; set; }

        public MTBOnOff OnOff { get; set; }

        /// <summary>
        /// Null until a control mode was set.
        /// </summary>
        public MTBAOTFControlMode? ControlMode { get; set; }
    }
}
