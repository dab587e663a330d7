namespace ZENLELIO.MTB.MicControl
{
    using System;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControlKernelCan29;

    /// <summary>
    /// A DAC output on the CAN29 node of its device (its unit on the node is its ID): a raw (AD)
    /// position between &lt;MinPosition&gt; and &lt;MaxPosition&gt;, given in further units
    /// (mW, mA) through its scales.
    /// </summary>
    public class MTBRTCtrlCan29StandAloneDAC : MTBCtrlContinual
    {
        public MTBRTCtrlCan29StandAloneDAC(MTBCtrlDevice device)
            : base(device)
        {
        }

        private Can29Node Node
        {
            get { return Can29Node.Get(Device.UniqueName); }
        }

        public override int ReadPosition()
        {
            m_Position = Node.GetPosition(ID);
            return m_Position;
        }

        /// <summary>
        /// Sends a raw position within the range to the node.
        /// </summary>
        public override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            if (!base.SetPositionCmd(position, mode, timeout))
            {
                return false;
            }
            Node.SetPosition(ID, position);
            m_Position = position;
            return true;
        }

        /// <summary>
        /// The maximum position in a unit of the scales; a unit without a scale gives the raw maximum.
        /// </summary>
        public double GetMaxPosition(string unit)
        {
            MTBScale scale;
            return m_PositionScales.TryGetValue(unit, out scale) ? scale.GetScaledValue(MaxPositionADValue) : MaxPositionADValue;
        }

        /// <summary>
        /// Moves to a position given in a unit of the scales (a unit without a scale: raw steps);
        /// false when it is out of range.
        /// </summary>
        public bool SetPosition(double position, string unit, MTBCmdSetModes mode)
        {
            MTBScale scale;
            double adValue = position;
            if (m_PositionScales.TryGetValue(unit, out scale) && scale.MaxScaledValue != scale.MinScaledValue)
            {
                adValue = scale.GetADValue(position);
            }
            return SetPositionCmd((int)Math.Round(adValue), mode, -1);
        }
    }
}
