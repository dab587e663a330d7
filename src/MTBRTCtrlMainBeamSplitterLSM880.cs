using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// This class represents the main beam splitter device for LSM880.
	/// </summary>
	public class MTBRTCtrlMainBeamSplitterLSM880 : MTBRTCtrlMainBeamSplitter
	{
		/// <summary>
		/// Only gives the main beam splitter its LSM880 type; all behaviour is inherited.
		/// </summary>
		public MTBRTCtrlMainBeamSplitterLSM880(MTBCtrlDevice device) : base(device)
		{
		}
	}
}
