// Replacement of the maker's API assembly: the beam-shift compensator of one main beam splitter
// position, with its calibration and the servos of its two axes.
namespace ZENLELIO.MTB.Api
{
    public interface IMTBRTBeamshiftCompensator : IMTBComponent, IMTBCalibration
    {
        /// <summary>
        /// The servo of the X axis; null when none is configured or found.
        /// </summary>
        IMTBContinual GetXPosControl();

        /// <summary>
        /// The servo of the Y axis; null when none is configured or found.
        /// </summary>
        IMTBContinual GetYPosControl();
    }
}
