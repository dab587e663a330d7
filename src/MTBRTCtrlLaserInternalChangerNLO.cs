/*
 * Drives a changer whose position belongs to a controlling laser, which it addresses by an
 * internal changer ID. SetControllingLaser must run before any position is read or set; otherwise
 * both paths log an error and throw MTBException. Reads use the base position when it is known and
 * ask the laser otherwise. Writes need both the base command and the laser command to succeed.
 */
using log4net;
using ZENLELIO.MTB.Api;
using System.Reflection;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBRTCtrlLaserInternalChangerNLO : MTBRTCtrlChangerNLO, ILaserFeatureNLO
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Selects which of the laser's internal changers this device maps to; it starts at 0 until
        /// SetControllingLaser sets it.
        /// </summary>
        private int ChangerID;

        public MTBRTCtrlLaserInternalChangerNLO(MTBCtrlDevice device) : base(device)
        {
            ChangerID = 0;
        }

        public void SetControllingLaser(IMTBRTLaser laser, int changerID)
        {
            SetControllingLaser(laser);
            ChangerID = changerID;
        }

        public override int ReadPosition()
        {
            if (null == Laser)
            {
                log.Error("ReadPosition() for internal changer failed: No controlling laser!");
                throw new MTBException("Device \"" + Name + "\" : laser is not set yet!",
                    MTBExceptionCode.Common_UNDEFINED);
            }

            int pos = base.ReadPosition();
            // A base result of -1 means no position is known, so the laser is asked. For example,
            // a laser index of 2 with MinPosition 1 gives position 3.
            if (-1 != pos)
            {
                return pos;
            }
            else
            {
                return Laser.GetPositionForInternalChanger(ChangerID) + MinPosition;
            }
        }

        protected override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            if (null == Laser)
            {
                log.Error("ReadPosition() for internal changer failed: No controlling laser!");
                throw new MTBException("Device \"" + Name + "\" : laser is not set yet!",
                    MTBExceptionCode.Common_UNDEFINED);
            }
            // The && short-circuits, so the laser is not commanded if the base command fails. The
            // laser gets a zero-based index: position 3 with MinPosition 1 sends 2.
            return base.SetPositionCmd(position, mode, timeout) && Laser.SetPositionForInternalChanger(ChangerID, (position - MinPosition), mode, timeout);
        }
    }
}
