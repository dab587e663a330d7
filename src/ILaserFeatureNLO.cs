using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    internal interface ILaserFeatureNLO
    {
        /// <summary>
        /// Hands control to the given laser, with the ID of the feature's beam or, for an internal
        /// changer, its own changer ID (0 for any other feature of the laser).
        /// </summary>
        void SetControllingLaser(IMTBRTLaser laser, int id);
    }
}
