/*
 * Maps the optimization of one beam of an NLO laser onto a changer position offset by MinPosition.
 * Reading returns the base value unless it is -1, in which case it asks the laser. Setting calls
 * the laser only after the base command succeeds. Until a controlling laser is set, both throw.
 */
namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// The internal optimization of a beam of an NLO laser, switched like a changer: positions
    /// are stored offset by MinPosition and sent to the laser zero-based.
    /// </summary>
    public class MTBRTCtrlLaserOptimizationNLO : MTBRTCtrlChangerNLO, IMTBRTLaserOptimization, ILaserFeatureNLO
    {
        private int BeamID;

        public MTBRTCtrlLaserOptimizationNLO(MTBCtrlDevice device)
            : base(device)
        {
        }

        public void SetControllingLaser(IMTBRTLaser laser, int beamID)
        {
            SetControllingLaser(laser);
            BeamID = beamID;
        }

        public override int ReadPosition()
        {
            if (Laser == null)
            {
                throw new MTBException("Device \"" + Name + "\" : laser is not set yet!", MTBExceptionCode.MTBERR_FAIL);
            }

            int position = base.ReadPosition();
            // -1 from the base means it has no value. For example, if the laser reports 2 and
            // MinPosition is 1, the position is 3.
            return position != -1 ? position : Laser.GetInternalOptimizationForBeam(BeamID) + MinPosition;
        }

        protected override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            if (Laser == null)
            {
                throw new MTBException("Device \"" + Name + "\" : laser is not set yet!", MTBExceptionCode.MTBERR_FAIL);
            }

            // Because of the short-circuit, the laser is not called when the base refuses. For
            // example, position 3 with MinPosition 1 sends 2.
            return base.SetPositionCmd(position, mode, timeout) &&
                   Laser.SetInternalOptimizationForBeam(BeamID, position - MinPosition, mode, timeout);
        }
    }
}
