namespace ZENLELIO.MTB.Tests
{
    using System;
    using ZENLELIO.MTB.StandIns;

    /// <summary>
    /// A MaiTai laser with its beam and features on an NLO laser device wired to the MaiTai
    /// stand-in, started through MTBCtrlRoot; its GDD feature shows the DeepSee's hundredths in %.
    /// </summary>
    internal sealed class MaiTaiSystem : NloLaserSystem<MaiTaiStandIn>
    {
        public MaiTaiSystem(string laserElements = "<GddUnit>true</GddUnit>", Action<MaiTaiStandIn> prepare = null)
            : base("MTBRTCtrlLaserNLO_SpectraMaiTai", "MaiTai", laserElements, prepare, string.Empty,
                   "<Scale Unit='%' MinScaledValue='0' MaxScaledValue='100' MinADValue='0' MaxADValue='10000'/>")
        {
        }
    }
}
