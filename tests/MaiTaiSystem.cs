namespace ZENLELIO.MTB.Tests
{
    using System;
    using System.Linq;
    using ZENLELIO.MTB.MicControl;
    using ZENLELIO.MTB.StandIns;

    /// <summary>
    /// A MaiTai laser with its beam and features on an NLO laser device wired to the MaiTai
    /// stand-in, started through MTBCtrlRoot.
    /// </summary>
    internal sealed class MaiTaiSystem : IDisposable
    {
        public MaiTaiSystem(string laserElements = "<GddUnit>true</GddUnit>", Action<MaiTaiStandIn> prepare = null)
        {
            Root = TestSystem.Load("<Device Class='MTBRTCtrlDeviceLaserNLO' ID='LaserNLO'><StandIn>MaiTaiStandIn</StandIn>" +
                "<Component Class='MTBRTCtrlLaserNLO_SpectraMaiTai' ID='MaiTai'>" + laserElements +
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
                "</Device>");
            Controller = (MaiTaiStandIn)StringDeviceStandIn.Get("LaserNLO");
            if (prepare != null)
            {
                prepare(Controller);
            }
            Root.Initialize();
        }

        public MTBCtrlRoot Root { get; private set; }

        public MaiTaiStandIn Controller { get; private set; }

        public MTBRTCtrlLaserNLO Laser
        {
            get { return Get<MTBRTCtrlLaserNLO>("MaiTai"); }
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
        /// Waits until the controller has received the command.
        /// </summary>
        public bool Received(string command, int timeout = 4000)
        {
            return ChameleonSystem.WaitFor(() => Controller.Commands.Contains(command), timeout);
        }

        public void Dispose()
        {
            Root.Dispose();
        }
    }
}
