namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// A filter changer (filter wheel, beam splitter) on a CAN29 node.
    /// </summary>
    public class MTBRTCtrlCan29StandAloneFilterChangerLSM : MTBCtrlChanger
    {
        public MTBRTCtrlCan29StandAloneFilterChangerLSM(MTBCtrlDevice device)
            : base(device)
        {
        }
    }
}
