/*
 * Drives the Chameleon NLO laser through ChameleonSystem, whose Controller records every command
 * the driver sends and holds the values it answers with. Each test builds a system, sometimes
 * preparing the controller before start, and acts through MTB features fetched with Get. It then
 * checks the command log, the controller's stored values, or the beam and laser states. States
 * that change in the background are awaited with WaitFor and a timeout in milliseconds.
 */
namespace ZENLELIO.MTB.Tests
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using Xunit;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControl;

    /// <summary>
    /// The Chameleon laser with its GDD unit on the Chameleon stand-in.
    /// </summary>
    public class ChameleonTests
    {
        [Fact]
        public void StartUpReadsVersionRangeAndWavelength()
        {
            using (ChameleonSystem system = new ChameleonSystem())
            {
                Assert.True(system.Started);
                // Start-up turns echo and prompt off before any query, then queries in this exact
                // order; among the answers are the wavelength limits, the current wavelength and,
                // with a GDD unit configured, the GDD range checked below.
                Assert.Equal(new[] { "ECHO=0", "PROMPT=0", "?SV", "?SN", "?TMIN", "?TMAX", "?VW", "?GDDMIN", "?GDDMAX", "?HH" },
                             system.Controller.Commands.Take(10));
                IMTBRTLaserWavelengthTuner tuner = system.Get<IMTBRTLaserWavelengthTuner>("Tuner");
                int min, max;
                Assert.True(tuner.GetWavelengthLimits(out min, out max));
                Assert.Equal(new[] { 680, 1080 }, new[] { min, max });
                Assert.Equal(800, tuner.GetPosition());
                IMTBRTLaserGddPrecompensation gdd = system.Get<IMTBRTLaserGddPrecompensation>("Gdd");
                Assert.Equal(new[] { 0, 10000 }, new[] { gdd.MinPosition, gdd.MaxPosition });
            }

            // An empty laser configuration drops the default GddUnit element, so no GDD query goes
            // out and the device has no Gdd component.
            using (ChameleonSystem system = new ChameleonSystem(string.Empty))
            {
                Assert.True(system.Started);
                Assert.DoesNotContain("?GDDMIN", system.Controller.Commands);
                Assert.Null(system.Laser.Device.GetComponent("Gdd"));
            }
        }

        [Fact]
        public void PowerSwitchSwitchesTheLaserOnAndOff()
        {
            using (ChameleonSystem system = new ChameleonSystem())
            {
                IMTBRTLaserPowerSwitch power = system.Get<IMTBRTLaserPowerSwitch>("LaserPower");
                // For this switch position 2 means on and 1 off, as the read-backs below show.
                Assert.True(power.SetPosition(2, MTBCmdSetModes.Default, 0));
                Assert.True(ChameleonSystem.WaitFor(() => system.Laser.LaserState == MTBRTLaserStates.MTB_LASER_STATE_ON, 8000));
                Assert.Contains("L=1", system.Controller.Commands);
                Assert.Equal(MTBOnOff.On, system.Laser.GetOnOff());
                Assert.Equal(2, power.GetPosition());
                // Switching the laser on by itself leaves the beam state at LASER_OFF.
                Assert.Equal(MTBRTLaserStates.MTB_LASER_STATE_LASER_OFF, system.Beam.State);

                Assert.True(power.SetPosition(1, MTBCmdSetModes.Default, 0));
                Assert.True(ChameleonSystem.WaitFor(() => system.Laser.LaserState == MTBRTLaserStates.MTB_LASER_STATE_LASER_OFF));
                Assert.Equal("0", system.Controller["L"]);
                Assert.Equal(MTBOnOff.Off, system.Laser.GetOnOff());
                Assert.Equal(1, power.GetPosition());
            }
        }

        [Fact]
        public void ShutterOpensOnceModeLockedAndCloses()
        {
            // The prepared 4000 ms mode-lock time spans the 500 ms pause below, so S=1 must not
            // have been sent by then: BeamOnOff switches the laser on first and opens the shutter
            // only once the laser reports mode-lock.
            using (ChameleonSystem system = new ChameleonSystem(prepare: c => c.ModeLockTime = 4000))
            {
                IMTBRTLaserBeamOnOff beamOnOff = system.Get<IMTBRTLaserBeamOnOff>("BeamOnOff");
                Assert.True(beamOnOff.SetPosition(2, MTBCmdSetModes.Default, 0));
                Assert.True(system.Received("L=1", 15000));
                Thread.Sleep(500);
                Assert.DoesNotContain("S=1", system.Controller.Commands);

                Assert.True(ChameleonSystem.WaitFor(() => system.Beam.State == MTBRTLaserStates.MTB_LASER_STATE_ON, 20000));
                Assert.Equal("1", system.Controller["S"]);
                Assert.Equal(2, beamOnOff.GetPosition());

                // Closing the shutter directly is also reflected by BeamOnOff, which reads back 1
                // once the beam is off.
                Assert.True(system.Get<IMTBRTLaserTunableBeamShutter>("LaserShutter").SetPosition(1, MTBCmdSetModes.Default, 0));
                Assert.Equal("0", system.Controller["S"]);
                Assert.True(ChameleonSystem.WaitFor(() => system.Beam.State == MTBRTLaserStates.MTB_LASER_STATE_LASER_OFF, 15000));
                Assert.Equal(1, beamOnOff.GetPosition());
            }
        }

        [Fact]
        public void TuningIsClippedAndTheGddFollowsTheCurve()
        {
            // The laser is already on at start, and tuning takes 2500 ms, long enough to observe
            // the TUNING state while the settled list is still empty.
            using (ChameleonSystem system = new ChameleonSystem(prepare: c => { c.SwitchOn(); c.TuningTime = 2500; }))
            {
                Assert.True(system.Get<IMTBRTLaserBeamOnOff>("BeamOnOff").SetPosition(2, MTBCmdSetModes.Default, 0));
                Assert.True(ChameleonSystem.WaitFor(() => system.Beam.State == MTBRTLaserStates.MTB_LASER_STATE_ON));

                IMTBRTLaserWavelengthTuner tuner = system.Get<IMTBRTLaserWavelengthTuner>("Tuner");
                List<int> settled = new List<int>();
                tuner.PositionSettledEvent += (c, position) => settled.Add(position);
                Assert.True(tuner.SetPosition(2000, MTBCmdSetModes.Default, 0));
                // The requested 2000 nm is clipped to the 1080 maximum, and the GDD position for
                // that wavelength can be read at once, before tuning ends; the GDD command itself
                // is awaited below.
                Assert.Equal(1000, system.Get<IMTBRTLaserGddPrecompensation>("Gdd").GetPosition());

                Assert.True(ChameleonSystem.WaitFor(() => system.Beam.State == MTBRTLaserStates.MTB_LASER_STATE_TUNING));
                Assert.Contains("VW=1080", system.Controller.Commands);
                Assert.Empty(settled);
                Assert.True(ChameleonSystem.WaitFor(() => settled.Contains(1080)));
                Assert.Equal("1080", system.Controller["VW"]);
                // GDD values go out as five zero-padded digits, so 1000 becomes GDD=01000.
                Assert.True(ChameleonSystem.WaitFor(() => system.Controller.Commands.Contains("GDD=01000")));
            }
        }

        [Fact]
        public void GddPositionIsClippedToTheRange()
        {
            using (ChameleonSystem system = new ChameleonSystem())
            {
                IMTBRTLaserGddPrecompensation gdd = system.Get<IMTBRTLaserGddPrecompensation>("Gdd");
                // −5 is below the GDD minimum of 0, so it is sent and read back as 0.
                Assert.True(gdd.SetPosition(-5, MTBCmdSetModes.Default, 0));
                Assert.True(ChameleonSystem.WaitFor(() => system.Controller.Commands.Contains("GDD=00000")));
                Assert.Equal(0, gdd.GetPosition());
            }
        }

        [Fact]
        public void ReadsTheOutputPower()
        {
            // The controller's decimal point holds whatever the machine's culture.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            // DefaultThreadCurrentCulture also applies to threads that set no culture of their
            // own, and it is process-wide, so the finally block must clear it for the tests that
            // follow.
            try
            {
                using (ChameleonSystem system = new ChameleonSystem(prepare: c => { c.SwitchOn(); c.OutputPower = 1234.5; }))
                {
                    IMTBRTLaserOutputPower power = system.Get<IMTBRTLaserOutputPower>("OutputPower");
                    // The integer position drops the fraction, so 1234.5 reads as 1234, and that
                    // only happens if the reply parses despite the German comma separator.
                    Assert.True(ChameleonSystem.WaitFor(() => power.GetPosition() == 1234));
                    Assert.Contains("?UF", system.Controller.Commands);
                }
            }
            finally
            {
                // Null restores the default, under which threads take the system culture.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        [Fact]
        public void KeySwitchAndFaultShowInTheStateAndAFaultClosesTheShutter()
        {
            using (ChameleonSystem system = new ChameleonSystem(prepare: c => c.KeyOff = true))
            {
                // With the key switch off, both the beam and the laser report the key-lock error.
                Assert.True(ChameleonSystem.WaitFor(() => system.Beam.State == MTBRTLaserStates.MTB_LASER_ERR_KEYLOCK));
                Assert.Equal(MTBRTLaserStates.MTB_LASER_ERR_KEYLOCK, system.Laser.LaserState);
            }

            using (ChameleonSystem system = new ChameleonSystem(prepare: c => c.SwitchOn()))
            {
                IMTBRTLaserBeamOnOff beamOnOff = system.Get<IMTBRTLaserBeamOnOff>("BeamOnOff");
                IMTBRTLaserTunableBeamShutter shutter = system.Get<IMTBRTLaserTunableBeamShutter>("LaserShutter");
                Assert.True(beamOnOff.SetPosition(2, MTBCmdSetModes.Default, 0));
                // Both the controller's shutter value and the feature's position are awaited, so
                // the fault below starts from an open shutter.
                Assert.True(ChameleonSystem.WaitFor(() => system.Controller["S"] == "1" && shutter.GetPosition() == 2));
                List<string> events = new List<string>();
                foreach (IMTBRTLaserFeature feature in new IMTBRTLaserFeature[] { beamOnOff, shutter })
                {
                    feature.PositionChangedEvent += (c, position) => { lock (events) events.Add(c.ID + " changed " + position); };
                    feature.PositionSettledEvent += (c, position) => { lock (events) events.Add(c.ID + " settled " + position); };
                }
                // Setting a fault makes the driver query it with ?F, close the shutter with S=0
                // and report ERR_FAULT on the beam.
                system.Controller.Fault = "12&Pump diode";
                Assert.True(ChameleonSystem.WaitFor(() => system.Beam.State == MTBRTLaserStates.MTB_LASER_ERR_FAULT));
                Assert.True(ChameleonSystem.WaitFor(() => system.Controller["S"] == "0"));
                Assert.Contains("?F", system.Controller.Commands);
                // faulted, the laser is polled every 5 s
                Assert.True(ChameleonSystem.WaitFor(() => beamOnOff.GetPosition() == 1 && shutter.GetPosition() == 1, 15000));
                string[] expected = { "BeamOnOff changed 1", "BeamOnOff settled 1", "LaserShutter changed 1", "LaserShutter settled 1" };
                // The events may arrive on another thread in no fixed order, so they are collected
                // under a lock and checked by containment rather than by sequence.
                Assert.True(ChameleonSystem.WaitFor(() => { lock (events) return expected.All(events.Contains); }, 15000));
            }
        }

        [Fact]
        public void OfflineWritesTakeEffectAtOnce()
        {
            // In offline mode a write settles synchronously: the settled event has fired before
            // SetPosition returns, and the controller has received nothing.
            using (ChameleonSystem system = new ChameleonSystem(deviceElements: "<OfflineMode>true</OfflineMode>"))
            {
                IMTBRTLaserWavelengthTuner tuner = system.Get<IMTBRTLaserWavelengthTuner>("Tuner");
                List<int> settled = new List<int>();
                tuner.PositionSettledEvent += (c, position) => settled.Add(position);
                Assert.True(tuner.SetPosition(900, MTBCmdSetModes.Default, 0));
                Assert.Equal(new[] { 900 }, settled);
                Assert.Equal(900, tuner.GetPosition());
                Assert.Empty(system.Controller.Received);
            }
        }
    }
}
