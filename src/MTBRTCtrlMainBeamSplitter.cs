namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// The main beam splitter: a filter changer that separates excitation and emission light.
    /// </summary>
    public class MTBRTCtrlMainBeamSplitter : MTBRTCtrlCan29StandAloneFilterChangerLSM
    {
        public MTBRTCtrlMainBeamSplitter(MTBCtrlDevice device)
            : base(device)
        {
        }
    }
}
