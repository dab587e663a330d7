using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Implementation of an Argon filter within the CanDevice...
	/// </summary>
	public class MTBRTCtrlArgonFilter : MTBRTCtrlCan29StandAloneFilterChangerLSM
	{
		/// <summary>
		/// All behaviour comes from the stand-alone CAN29 filter changer base.
		/// </summary>
		public MTBRTCtrlArgonFilter(MTBCtrlDevice device) : base(device)
		{
			
		}
	}
}
