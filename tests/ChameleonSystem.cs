namespace ZENLELIO.MTB.Tests
{
    using System;
    using ZENLELIO.MTB.StandIns;

    /// <summary>
    /// A Chameleon laser with its beam and features on an NLO laser device wired to the Chameleon
    /// stand-in, started through MTBCtrlRoot.
    /// </summary>
    internal sealed class ChameleonSystem : NloLaserSystem<ChameleonStandIn>
    {
        public ChameleonSystem(string laserElements = "<GddUnit>true</GddUnit>", Action<ChameleonStandIn> prepare = null,
                               string deviceElements = "")
            : base("MTBRTCtrlLaserNLO_ChameleonUltraVision", "Chameleon", laserElements, prepare, deviceElements)
        {
        }

        public static string Configuration(string laserElements, string deviceElements = "")
        {
            return Configuration("MTBRTCtrlLaserNLO_ChameleonUltraVision", "Chameleon", laserElements, deviceElements);
        }
    }
}
