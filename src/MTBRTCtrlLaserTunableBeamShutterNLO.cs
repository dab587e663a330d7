/*
 * Tunable beam shutter that reuses the laser-internal changer behaviour, adding only its shutter
 * interface.
 */
using log4net;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBRTCtrlLaserTunableBeamShutterNLO : MTBRTCtrlLaserInternalChangerNLO, IMTBRTLaserTunableBeamShutter
    {
        public MTBRTCtrlLaserTunableBeamShutterNLO(MTBCtrlDevice device) : base(device)
        {
        }
    }
}
