using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    internal interface ILaserFeatureNLO
    {
        /// <summary>
        /// Hands control to the given laser; the token is passed alongside it.
        /// </summary>
        void SetControllingLaser(IMTBRTLaser laser, int token);
    }
}
