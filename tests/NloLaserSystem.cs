/*
 * Builds a test system around one NLO laser device. The constructor turns the given laser class,
 * ID and XML fragments into a device configuration and loads it. It then fetches the controller
 * object registered as LaserNLO, lets the caller prepare that controller, and initializes the
 * root. Tests reach the laser, its beam and its features through Get, which looks components up in
 * the root's full configuration. They poll for asynchronous effects with WaitFor or Received.
 * Dispose releases the root, so instances belong in a using block.
 */
namespace ZENLELIO.MTB.Tests
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using ZENLELIO.MTB.MicControl;
    using ZENLELIO.MTB.StandIns;

    /// <summary>
    /// An NLO laser with its beam and features on an NLO laser device wired to the laser's
    /// controller stand-in, started through MTBCtrlRoot.
    /// </summary>
    internal class NloLaserSystem<TController> : IDisposable where TController : StringDeviceStandIn
    {
        /// <summary>
        /// Kept so that Laser can look the laser up by the ID the caller chose; the beam's ID, by
        /// contrast, is fixed as Beam in the configuration.
        /// </summary>
        private readonly string m_LaserID;

        /// <summary>
        /// Only derived classes construct this. They supply the laser class, ID and elements, while
        /// deviceElements and gddElements are spliced verbatim into the device and into the Gdd
        /// component.
        /// </summary>
        protected NloLaserSystem(string laserClass, string laserID, string laserElements, Action<TController> prepare,
                                 string deviceElements, string gddElements = "")
        {
            m_LaserID = laserID;
            Root = TestSystem.Load(Configuration(laserClass, laserID, laserElements, deviceElements, gddElements));
            // The configuration names typeof(TController).Name for the device LaserNLO. If the
            // object registered under that ID is not a TController, this cast throws
            // InvalidCastException.
            Controller = (TController)StringDeviceStandIn.Get("LaserNLO");
            // prepare may be null. When given, it runs before Initialize, so whatever it sets on
            // the controller is already in place when the root starts the device.
            if (prepare != null)
            {
                prepare(Controller);
            }
            // The result is stored rather than asserted, so each test decides whether a failed
            // start matters.
            Started = Root.Initialize();
        }

        /// <summary>
        /// True when every device and component started.
        /// </summary>
        public bool Started { get; private set; }

        public MTBCtrlRoot Root { get; private set; }

        public TController Controller { get; private set; }

        /// <summary>
        /// Resolved on every access through Get. It is null when the component is missing or is not
        /// an MTBRTCtrlLaserNLO.
        /// </summary>
        public MTBRTCtrlLaserNLO Laser
        {
            get { return Get<MTBRTCtrlLaserNLO>(m_LaserID); }
        }

        public MTBRTCtrlLaserBeam Beam
        {
            get { return Get<MTBRTCtrlLaserBeam>("Beam"); }
        }

        /// <summary>
        /// The device "LaserNLO" on the stand-in of TController with the laser of the class, its beam
        /// "Beam" and all NLO features; the GDD feature "Gdd" takes the given elements.
        /// </summary>
        protected static string Configuration(string laserClass, string laserID, string laserElements, string deviceElements,
                                              string gddElements = "")
        {
            return "<Device Class='MTBRTCtrlDeviceLaserNLO' ID='LaserNLO'><StandIn>" + typeof(TController).Name + "</StandIn>" +
                   deviceElements +
                   "<Component Class='" + laserClass + "' ID='" + laserID + "'>" + laserElements +
                   "<Beam>Beam</Beam><Feature>LaserPower</Feature><Feature>LaserShutter</Feature><Feature>Warmup</Feature></Component>" +
                   "<Component Class='MTBRTCtrlLaserBeamNLO' ID='Beam'><Wavelength>800</Wavelength><Feature>Tuner</Feature>" +
                   "<Feature>BeamOnOff</Feature><Feature>Gdd</Feature><Feature>OutputPower</Feature><Feature>PumpPower</Feature>" +
                   "<Feature>Optimization</Feature></Component>" +
                   "<Component Class='MTBRTCtrlLaserWavelengthTunerNLO' ID='Tuner'/>" +
                   "<Component Class='MTBRTCtrlLaserGddPrecompensationNLO' ID='Gdd'>" + gddElements + "</Component>" +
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

        /// <summary>
        /// Uses GetComponentFullConfig, which in RootTests still finds a component after
        /// RemoveComponent. The as cast means a component of the wrong type yields null rather than
        /// an exception.
        /// </summary>
        public T Get<T>(string id) where T : class
        {
            return Root.GetComponentFullConfig(id) as T;
        }

        /// <summary>
        /// Waits (up to the timeout, ms) until the condition holds.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeout = 4000)
        {
            // Polls every 20 ms and checks the condition before the clock. A condition that
            // already holds returns true even with timeout 0. With the default 4000 ms, the loop
            // gives up at the first check after 4000 ms have passed, roughly 200 polls.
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

        /// <summary>
        /// Waits until the controller has received the command.
        /// </summary>
        public bool Received(string command, int timeout = 4000)
        {
            // Checks Controller.Commands.Contains(command) on each poll, with WaitFor's 20 ms
            // interval and timeout rule.
            return WaitFor(() => Controller.Commands.Contains(command), timeout);
        }

        public void Dispose()
        {
            // Only the root is disposed here; the controller object is not.
            Root.Dispose();
        }
    }
}
