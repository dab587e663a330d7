namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// A changer of the scan head (tube lens changer) on a CAN29 node.
    /// </summary>
    public class MTBRTCtrlStandAloneChangerLSM : MTBCtrlChanger
    {
        public MTBRTCtrlStandAloneChangerLSM(MTBCtrlDevice device)
            : base(device)
        {
        }
    }
}
