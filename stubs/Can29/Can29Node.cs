// Stands in for a CAN29 node (the firmware of a CAN bus device: system unit, laser-module
// controller, relais, DAC and filter-wheel boards). It keeps its identity, its descriptors and the
// positions of its units, and answers from them. Nodes are found by address; a node that was
// never addressed before is created empty.
namespace ZENLELIO.MTB.MicControlKernelCan29
{
    using System.Collections.Generic;

    public class Can29Node
    {
        private static readonly Dictionary<string, Can29Node> s_Nodes = new Dictionary<string, Can29Node>();

        private readonly Dictionary<string, string> m_Descriptors = new Dictionary<string, string>();

        private readonly Dictionary<string, int> m_Positions = new Dictionary<string, int>();

        private Can29Node()
        {
        }

        public string ApplicationName { get; set; }

        public string ApplicationVersion { get; set; }

        public string ApplicationDate { get; set; }

        public string BIOSName { get; set; }

        public string BIOSVersion { get; set; }

        public string BIOSDate { get; set; }

        public string CPUType { get; set; }

        /// <summary>
        /// The CPU of the device on the node's sub bus (servo CAN).
        /// </summary>
        public string SubBusCPUType { get; set; }

        public string SerialNumber { get; set; }

        public static Can29Node Get(string address)
        {
            Can29Node node;
            if (!s_Nodes.TryGetValue(address, out node))
            {
                node = new Can29Node();
                s_Nodes.Add(address, node);
            }
            return node;
        }

        /// <summary>
        /// The text of a descriptor; null when the node has none with this number.
        /// </summary>
        public string ReadDescriptor(bool subBus, int unit, int number)
        {
            string value;
            return m_Descriptors.TryGetValue(DescriptorKey(subBus, unit, number), out value) ? value : null;
        }

        public void WriteDescriptor(bool subBus, int unit, int number, string value)
        {
            m_Descriptors[DescriptorKey(subBus, unit, number)] = value;
        }

        /// <summary>
        /// The position of a unit (changer, relais, DAC); 0 until one is set.
        /// </summary>
        public int GetPosition(string unit)
        {
            int position;
            return m_Positions.TryGetValue(unit, out position) ? position : 0;
        }

        public void SetPosition(string unit, int position)
        {
            m_Positions[unit] = position;
        }

        private static string DescriptorKey(bool subBus, int unit, int number)
        {
            return (subBus ? "S" : "M") + unit + "/" + number;
        }
    }
}
