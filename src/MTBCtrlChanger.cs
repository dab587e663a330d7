namespace ZENLELIO.MTB.MicControl
{
    using System.Reflection;
    using log4net;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControlKernelCan29;

    /// <summary>
    /// A changer (filter wheel, beam splitter, relais) on the CAN29 node of its device: its unit
    /// on the node is its ID. Positions are counted as in the configuration; a subclass whose
    /// hardware counts otherwise converts them.
    /// </summary>
    public class MTBCtrlChanger : MTBCtrlComponent
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public MTBCtrlChanger(MTBCtrlDevice device)
            : base(device)
        {
        }

        protected Can29Node Node
        {
            get { return Can29Node.Get(Device.UniqueName); }
        }

        /// <summary>
        /// The current position.
        /// </summary>
        public short GetPosition()
        {
            return (short)ConvertHwPositionToMtb(Node.GetPosition(ID));
        }

        /// <summary>
        /// Moves to a position.
        /// </summary>
        public virtual bool SetPosition(short position, MTBCmdSetModes mode)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug(UniqueName + ".SetPosition(" + position + ", " + mode + ")");
            }
            Node.SetPosition(ID, ConvertMtbPositionToHw(position));
            return true;
        }

        protected virtual int ConvertHwPositionToMtb(int position)
        {
            return position;
        }

        protected virtual int ConvertMtbPositionToHw(int position)
        {
            return position;
        }
    }
}
