/*
 * Exercises the NLO laser classes through ChameleonSystem and through calibration objects used
 * directly. The tests cover startup and the hand-over of beam, features and changers, including an
 * offline mode that drops most features. They also cover laser state and its events, the
 * optimization feature and two features that refuse to be read, the shutdown power states of power
 * switches, and the GDD table with its stored, reset and reloaded values. Asynchronous effects are
 * awaited with WaitFor. GDD values are re-read from the calibration file through Reloaded to show
 * they were persisted.
 */
namespace ZENLELIO.MTB.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Xunit;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControl;

    /// <summary>
    /// The NLO laser base, its beams and features and the laser calibration, run
    /// through the Chameleon laser.
    /// </summary>
    public class NloLaserTests
    {
        [Fact]
        public void InitHandsTheLaserToBeamsFeaturesAndChangers()
        {
            // prepare switches the controller on before startup, so the power changer is expected
            // to settle at position 2, its element On. Element positions count from 1, just as for
            // BeamOnOff and Optimization, where 1 is Off and 2 is On.
            using (ChameleonSystem system = new ChameleonSystem(prepare: c => c.SwitchOn()))
            {
                // The power changer is the laser's changer 0 (on), the shutter its changer 1 (closed).
                Assert.True(ChameleonSystem.WaitFor(() => system.Get<IMTBRTLaserChanger>("LaserPower").GetPosition() == 2));
                Assert.Equal(1, system.Get<IMTBRTLaserChanger>("LaserShutter").GetPosition());
                // 800 matches the Wavelength written into the beam's configuration.
                Assert.Equal(800, system.Get<IMTBRTLaserFeature>("Tuner").GetPosition());
                Assert.Equal(1, system.Get<IMTBRTLaserFeature>("BeamOnOff").GetPosition());
                Assert.Equal(0, system.Get<IMTBRTLaserFeature>("Gdd").GetPosition());
            }

            // In offline mode the device keeps only the Tuner. The loop checks that every other
            // feature and changer is gone from GetComponent, and both laser and beam report
            // NotInstalled and NotConnected together.
            using (ChameleonSystem system = new ChameleonSystem(deviceElements: "<OfflineMode>true</OfflineMode>"))
            {
                Assert.True(system.Started);
                MTBCtrlDevice device = system.Laser.Device;
                IMTBRTLaserFeature tuner = system.Get<IMTBRTLaserFeature>("Tuner");
                // Same instance: the component found through the root's full configuration is the
                // one the device still holds.
                Assert.Same(tuner, device.GetComponent("Tuner"));
                Assert.Equal(800, tuner.GetPosition());
                foreach (string removed in new[] { "BeamOnOff", "Gdd", "OutputPower", "Optimization", "LaserPower", "LaserShutter", "Warmup" })
                {
                    Assert.Null(device.GetComponent(removed));
                }
                MTBRTLaserStates offline = MTBRTLaserStates.NotInstalled | MTBRTLaserStates.NotConnected;
                Assert.Equal(offline, system.Laser.LaserState);
                Assert.Equal(offline, system.Beam.State);
            }
        }

        [Fact]
        public void LaserStateReachesTheBeamAndRaisesOnOffAndWarmUp()
        {
            // The first argument adds GddUnit and ValidatedVersion elements, and prepare sets
            // ModeLockTime to 500 on the controller before startup. Setting BeamOnOff to 2 (On)
            // must then raise the on/off event once with On and the warming-up event twice, true
            // then false. The laser state must also carry ValidatedHardwareVersionMismatch.
            using (ChameleonSystem system = new ChameleonSystem("<GddUnit>true</GddUnit><ValidatedVersion>7.0</ValidatedVersion>",
                                                                c => c.ModeLockTime = 500))
            {
                List<MTBOnOff> onOff = new List<MTBOnOff>();
                List<bool> warmingUp = new List<bool>();
                // Handlers are attached before SetPosition so that events raised during the
                // switch-on are captured.
                system.Laser.MTBRTLaserOnOffChangedEvent += (l, value) => onOff.Add(value);
                system.Laser.MTBRTLaserWarmingUpChangedEvent += (l, value) => warmingUp.Add(value);
                Assert.True(system.Get<IMTBRTLaserBeamOnOff>("BeamOnOff").SetPosition(2, MTBCmdSetModes.Default, 0));

                // The beam reaches its on state asynchronously, so the event lists are only
                // compared after this wait.
                Assert.True(ChameleonSystem.WaitFor(() => system.Beam.State == MTBRTLaserStates.MTB_LASER_STATE_ON));
                Assert.Equal(new[] { MTBOnOff.On }, onOff.ToArray());
                Assert.Equal(new[] { true, false }, warmingUp.ToArray());
                Assert.Equal(MTBRTLaserStates.MTB_LASER_STATE_ON | MTBRTLaserStates.ValidatedHardwareVersionMismatch,
                             system.Laser.LaserState);
            }
        }

        [Fact]
        public void OptimizationPumpPowerAndWarmUpGoThroughTheLaser()
        {
            using (ChameleonSystem system = new ChameleonSystem(prepare: c => c.SwitchOn()))
            {
                IMTBRTLaserOptimization optimization = system.Get<IMTBRTLaserOptimization>("Optimization");
                // The pump peak hold is on (PHLDP=1), so the optimization reads off.
                Assert.True(ChameleonSystem.WaitFor(() => system.Controller.Commands.Contains("?PHLDP")));
                Assert.Equal(1, optimization.GetPosition());
                // Setting 2 (On) is expected to send PHLDP=0, switching the pump peak hold off.
                // The position reads 2 only once that takes effect, hence the two separate waits.
                Assert.True(optimization.SetPosition(2, MTBCmdSetModes.Default, 0));
                Assert.True(ChameleonSystem.WaitFor(() => system.Controller.Commands.Contains("PHLDP=0")));
                Assert.True(ChameleonSystem.WaitFor(() => optimization.GetPosition() == 2));

                // For this laser, reading the pump power or the warm-up progress throws
                // InvalidOperationException instead of returning a value.
                Assert.Throws<InvalidOperationException>(() => system.Get<IMTBRTLaserPumpPower>("PumpPower").GetPosition());
                Assert.Throws<InvalidOperationException>(() => system.Get<IMTBRTLaserWarmupProgress>("Warmup").GetPosition());
            }
        }

        [Fact]
        public void PowerSwitchNamesTheStateForShutdown()
        {
            // Three power switches that differ only in their PowerState attributes: both states,
            // Off on the second element only, and none at all.
            string system = "<Device Class='MTBCtrlDevice' ID='D'>" +
                "<Component Class='MTBRTCtrlLaserPowerSwitchNLO' ID='OffOn'><Element Name='a' PowerState='Off'/><Element Name='b' PowerState='On'/></Component>" +
                "<Component Class='MTBRTCtrlLaserPowerSwitchNLO' ID='OffOnly'><Element Name='a'/><Element Name='b' PowerState='Off'/></Component>" +
                "<Component Class='MTBRTCtrlLaserPowerSwitchNLO' ID='None'><Element Name='a'/></Component></Device>";
            using (MTBCtrlRoot root = TestSystem.Load(system))
            {
                IMTBRTLaserPowerSwitch offOn = (IMTBRTLaserPowerSwitch)root.GetComponentFullConfig("OffOn");
                // As the three switches show, the valid states list the PowerState attributes in
                // element order and skip elements without one. With no attribute at all, the list
                // is null and the default is Undefined.
                Assert.Equal(MTBRTLaserPowerStates.On, offOn.GetDefaultPowerStateForShutdown());
                Assert.Equal(new[] { MTBRTLaserPowerStates.Off, MTBRTLaserPowerStates.On }, offOn.GetValidPowerStatesForShutdown());

                IMTBRTLaserPowerSwitch offOnly = (IMTBRTLaserPowerSwitch)root.GetComponentFullConfig("OffOnly");
                Assert.Equal(MTBRTLaserPowerStates.Off, offOnly.GetDefaultPowerStateForShutdown());
                Assert.Equal(new[] { MTBRTLaserPowerStates.Off }, offOnly.GetValidPowerStatesForShutdown());

                IMTBRTLaserPowerSwitch none = (IMTBRTLaserPowerSwitch)root.GetComponentFullConfig("None");
                Assert.Equal(MTBRTLaserPowerStates.Undefined, none.GetDefaultPowerStateForShutdown());
                Assert.Null(none.GetValidPowerStatesForShutdown());
            }
        }

        [Fact]
        public void GddTableFollowsTheCurveStoresResetsAndReloads()
        {
            using (ChameleonSystem system = new ChameleonSystem())
            {
                IMTBRTLaserFeature tuner = system.Get<IMTBRTLaserFeature>("Tuner");
                IMTBRTLaserGddPrecompensation gdd = system.Get<IMTBRTLaserGddPrecompensation>("Gdd");
                // Moves the tuner to the wavelength and then reads the GDD position, so each call
                // also checks that the GDD follows the tuner.
                Func<int, int> gddAt = wavelength =>
                {
                    Assert.True(tuner.SetPosition(wavelength, MTBCmdSetModes.Default, 0));
                    return gdd.GetPosition();
                };

                // Stored at the current 800 nm, where the default curve of the Chameleon Vision
                // gives 6000 (950 nm -> 3000).
                Assert.True(gdd.SetPosition(5000, MTBCmdSetModes.Default, 0));
                // StoreCurrentPosition writes 5000 for the current 800 nm into the table. Reloaded
                // then reads the value back from the calibration file with a new calibration
                // object, which shows it was persisted and not only held in memory.
                Assert.True(gdd.StoreCurrentPosition());
                Assert.Equal(5000, gddAt(800));
                Assert.Equal(5000, Reloaded(system));

                // After the reset the default curve applies again: 6000 at 800 nm and 4000 at 900
                // nm. That is a slope of -20 per nm, which also gives the 3000 at 950 nm named
                // above.
                Assert.True(gdd.ResetPositionTableToDefault());
                Assert.Equal(6000, gddAt(800));
                Assert.Equal(6000, Reloaded(system));
                Assert.Equal(4000, gddAt(900));
            }
        }

        [Fact]
        public void DefaultCurvesOfTheOtherChameleons()
        {
            // A fresh directory under the temp path, unique per run through a GUID.
            // LoadOrCreateCalibration therefore finds no file and starts from the defaults.
            string directory = Path.Combine(Path.GetTempPath(), "mtbtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);

            MTBRTLaserCalibration discovery = new MTBRTLaserCalibration_CoherentChameleonDiscovery();
            Assert.True(discovery.LoadOrCreateCalibration(directory, "Discovery", null));
            // The Discovery default gives 2000 at 825 nm for index 0, while index 1 throws.
            Assert.Equal(2000, discovery.GetGDDPositionForWavelength(0, 825));
            Assert.Throws<InvalidOperationException>(() => discovery.GetGDDPositionForWavelength(1, 825));

            // The OPO has no GDD curve at index 0: reading throws and adding a point returns
            // false. Its calibration still holds unique data as its first list entry, with
            // CommandDelay 20.
            MTBRTLaserCalibration opo = new MTBRTLaserCalibration_CoherentChameleonOPO();
            Assert.True(opo.LoadOrCreateCalibration(directory, "OPO", null));
            Assert.Throws<InvalidOperationException>(() => opo.GetGDDPositionForWavelength(0, 825));
            Assert.False(opo.AddGDDPosition(0, 825, 1000));
            MTBRTCalibration data;
            Assert.True(opo.GetCalibration(out data));
            string delay;
            Assert.True(((MTBRTCalibrationListUniqueData)data.CalibrationList[0]).GetValue("CommandDelay", out delay));
            Assert.Equal("20", delay);
        }

        /// <summary>
        /// The GDD position at 800 nm in the laser's calibration file, read by a new calibration.
        /// </summary>
        private static double Reloaded(ChameleonSystem system)
        {
            // A new calibration object reads the root's calibration directory under the name
            // Chameleon. The value therefore comes from the file, not from the running laser.
            MTBRTLaserCalibration calibration = new MTBRTLaserCalibration_CoherentChameleonVision();
            Assert.True(calibration.LoadOrCreateCalibration(system.Root.CalibrationDirectory, "Chameleon", null));
            return calibration.GetGDDPositionForWavelength(0, 800);
        }
    }
}
