namespace ZENLELIO.MTB.Tests
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControl;
    using ZENLELIO.MTB.StandIns;

    /// <summary>
    /// A Chameleon laser with its beam and features on an NLO laser device wired to the Chameleon
    /// stand-in, started through MTBCtrlRoot.
    /// </summary>
    internal sealed class ChameleonSystem : IDisposable
    {
        public static string Configuration(string laserElements, string deviceElements = "")
        {
            return "<Device Class='MTBRTCtrlDeviceLaserNLO' ID='LaserNLO'><StandIn>ChameleonStandIn</StandIn>" + deviceElements +
                   "<Component Class='MTBRTCtrlLaserNLO_ChameleonUltraVision' ID='Chameleon'>" + laserElements +
                   "<Beam>Beam</Beam><Feature>LaserPower</Feature><Feature>LaserShutter</Feature><Feature>Warmup</Feature></Component>" +
                   "<Component Class='MTBRTCtrlLaserBeamNLO' ID='Beam'><Wavelength>800</Wavelength><Feature>Tuner</Feature>" +
                   "<Feature>BeamOnOff</Feature><Feature>Gdd</Feature><Feature>OutputPower</Feature><Feature>PumpPower</Feature>" +
                   "<Feature>Optimization</Feature></Component>" +
                   "<Component Class='MTBRTCtrlLaserWavelengthTunerNLO' ID='Tuner'/>" +
                   "<Component Class='MTBRTCtrlLaserGddPrecompensationNLO' ID='Gdd'/>" +
                   "<Component Class='MTBRTCtrlLaserOutputPowerNLO' ID='OutputPower'/>" +
                   "<Component Class='MTBRTCtrlLaserPumpPowerNLO' ID='PumpPower'/>" +
                   "<Component Class='MTBRTCtrlLaserBeamOnOffNLO' ID='BeamOnOff'><Element Name='Off'/><Element Name='On'/></Component>" +
                   "<Component Class='MTBRTCtrlLaserOptimizationNLO' ID='Optimization'><Element Name='Off'/><Element Name='On'/></Component>" +
                   "<Component Class='MTBRTCtrlLaserPowerSwitchNLO' ID='LaserPower'>" +
                   "<Element Name='Off' PowerState='Off'/><Element Name='On' PowerState='On'/></Component>" +
                   "<Component Class='MTBRTCtrlLaserWarmupProgressNLO' ID='Warmup'/>" +
                   "<Component Class='MTBRTCtrlLaserTunableBeamShutterNLO' ID='LaserShutter'><Element Name='Closed'/><Element Name='Open'/></Component>" +
                   "</Device>";
        }

        public ChameleonSystem(string laserElements = "<GddUnit>true</GddUnit>", Action<ChameleonStandIn> prepare = null,
                               string deviceElements = "")
        {
            Root = TestSystem.Load(Configuration(laserElements, deviceElements));
            Controller = (ChameleonStandIn)StringDeviceStandIn.Get("LaserNLO");
            if (prepare != null)
            {
                prepare(Controller);
            }
            Started = Root.Initialize();
        }

        /// <summary>
        /// True when every device and component started.
        /// </summary>
        public bool Started { get; private set; }

        public MTBCtrlRoot Root { get; private set; }

        public ChameleonStandIn Controller { get; private set; }

        public MTBRTCtrlLaserNLO Laser
        {
            get { return Get<MTBRTCtrlLaserNLO>("Chameleon"); }
        }

        public MTBRTCtrlLaserBeam Beam
        {
            get { return Get<MTBRTCtrlLaserBeam>("Beam"); }
        }

        public T Get<T>(string id) where T : class
        {
            return Root.GetComponentFullConfig(id) as T;
        }

        /// <summary>
        /// Waits (up to the timeout, ms) until the condition holds.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeout = 4000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeout)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            Root.Dispose();
        }
    }
}
