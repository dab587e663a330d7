namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// A relais on a CAN29 node: a changer whose positions switch its contacts.
    /// </summary>
    public class MTBRTCtrlCan29StandAloneRelais : MTBCtrlChanger
    {
        public MTBRTCtrlCan29StandAloneRelais(MTBCtrlDevice device)
            : base(device)
        {
        }
    }
}
