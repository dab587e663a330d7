namespace ZENLELIO.MTB.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Xunit;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControl;

    /// <summary>
    /// The MaiTai laser with its DeepSee unit on the MaiTai stand-in.
    /// </summary>
    public class MaiTaiTests
    {
        [Fact]
        public void StartUpReadsVersionRangesAndPositions()
        {
            using (MaiTaiSystem system = new MaiTaiSystem("<GddUnit>true</GddUnit><ValidatedVersion>2.0</ValidatedVersion>"))
            {
                // Start-up queries identity, sends TIM:WATC 0, reads the wavelength limits and the
                // current wavelength, then the DeepSee soft limits and motor position, in exactly
                // this order; Take(9) ignores the polling that follows.
                Assert.Equal(new[] { "*IDN?", "TIM:WATC 0", "WAV:MIN?", "WAV:MAX?", "READ:WAV?", "CONT:SLMIN?", "CONT:SLMAX?",
                                     "CONT:DSMPOS?", "CONT:REMWAV 0" }, system.Controller.Commands.Take(9));
                IMTBRTLaserWavelengthTuner tuner = system.Get<IMTBRTLaserWavelengthTuner>("Tuner");
                int min, max;
                Assert.True(tuner.GetWavelengthLimits(out min, out max));
                Assert.Equal(new[] { 690, 1040 }, new[] { min, max });
                Assert.Equal(920, tuner.GetPosition());
                IMTBRTLaserGddPrecompensation gdd = system.Get<IMTBRTLaserGddPrecompensation>("Gdd");
                // The GDD range comes from the soft limits read at start-up, expressed in
                // hundredths of a percent.
                Assert.Equal(new[] { 525, 9575 }, new[] { gdd.MinPosition, gdd.MaxPosition });
                Assert.Equal(4000, gdd.GetPosition());
                Assert.True(MaiTaiSystem.WaitFor(() => system.Laser.LaserState ==
                                                     (MTBRTLaserStates.Off | MTBRTLaserStates.ValidatedHardwareVersionMismatch)));
            }
        }

        [Fact]
        public void PowerOnWarmsUpTunesTo800SwitchesOnAndReturnsToTheWavelength()
        {
            using (MaiTaiSystem system = new MaiTaiSystem(prepare: c => c.WarmupTime = 3000))
            {
                List<int> warmup = new List<int>();
                system.Get<MTBRTCtrlLaserWarmupProgressNLO>("Warmup").PositionChangedEvent += (c, p) => warmup.Add(p);
                IMTBRTLaserPowerSwitch power = system.Get<IMTBRTLaserPowerSwitch>("LaserPower");
                Assert.True(power.SetPosition(2, MTBCmdSetModes.Default, 0));
                Assert.True(MaiTaiSystem.WaitFor(() => system.Laser.LaserState == MTBRTLaserStates.On, 30000));
                Assert.True(MaiTaiSystem.WaitFor(() => system.Get<IMTBRTLaserFeature>("Tuner").GetPosition() == 920, 15000));
                Assert.Equal(100, warmup.Last());
                Assert.True(warmup.Count > 1 && warmup[0] < 100);
                Assert.Equal(2, power.GetPosition());

                Assert.True(power.SetPosition(1, MTBCmdSetModes.Default, 0));
                Assert.True(MaiTaiSystem.WaitFor(() => power.GetPosition() == 1, 15000));
                Assert.Equal(MTBRTLaserStates.Off, system.Laser.LaserState);
                // Filtering for these commands shows the power-on sequence: ON, a tune to 800 nm,
                // a second ON, the mode change, then the return to 920 nm read at start-up; OFF
                // comes only from the later switch to 1. Where keeps duplicates, so the second ON
                // is checked too.
                string[] steps = { "ON", "WAV 800", "MODE PPOW", "WAV 920", "OFF" };
                Assert.Equal(new[] { "ON", "WAV 800", "ON", "MODE PPOW", "WAV 920", "OFF" },
                             system.Controller.Commands.Where(steps.Contains));
            }
        }

        [Fact]
        public void ShutterOpensOncePulsingAndClosesThroughChangerAndBeam()
        {
            using (MaiTaiSystem system = new MaiTaiSystem(prepare: c => { c.SwitchOn(false, 800); c.PulseTime = 4000; }))
            {
                IMTBRTLaserBeamOnOff beamOnOff = system.Get<IMTBRTLaserBeamOnOff>("BeamOnOff");
                Assert.True(beamOnOff.SetPosition(2, MTBCmdSetModes.Default, 0));
                Assert.True(system.Received("MODE PPOW", 15000));
                // The sleep gives a premature SHUT 1 time to appear, so its absence means
                // something.
                Thread.Sleep(300);
                Assert.DoesNotContain("SHUT 1", system.Controller.Commands);
                Assert.True(MaiTaiSystem.WaitFor(() => system.Beam.State == MTBRTLaserStates.On, 20000));
                Assert.Equal("1", system.Controller["SHUT"]);
                Assert.Equal(2, beamOnOff.GetPosition());

                IMTBRTLaserTunableBeamShutter shutter = system.Get<IMTBRTLaserTunableBeamShutter>("LaserShutter");
                // Closing through the shutter feature sends SHUT 0 at once, checked without
                // waiting, and the beam and BeamOnOff then follow it to off.
                Assert.True(shutter.SetPosition(1, MTBCmdSetModes.Default, 0));
                Assert.Equal("0", system.Controller["SHUT"]);
                Assert.True(MaiTaiSystem.WaitFor(() => system.Beam.State == MTBRTLaserStates.Off, 15000));
                Assert.Equal(1, beamOnOff.GetPosition());

                Assert.True(shutter.SetPosition(2, MTBCmdSetModes.Default, 0));
                Assert.True(MaiTaiSystem.WaitFor(() => system.Controller["SHUT"] == "1", 15000));
                // Switching the beam off through BeamOnOff closes the shutter but must leave the
                // laser powered; the sleep gives a stray OFF time to be sent.
                Assert.True(beamOnOff.SetPosition(1, MTBCmdSetModes.Default, 0));
                Assert.Equal("0", system.Controller["SHUT"]);
                Thread.Sleep(300);
                Assert.DoesNotContain("OFF", system.Controller.Commands);
            }
        }

        [Fact]
        public void TuningShowsUntilTheControllerReportsTheWavelengthThenTheGddFollows()
        {
            using (MaiTaiSystem system = new MaiTaiSystem(prepare: c => { c.SwitchOn(true, 800); c.TuningTime = 1500; }))
            {
                Assert.True(system.Get<IMTBRTLaserBeamOnOff>("BeamOnOff").SetPosition(2, MTBCmdSetModes.Default, 0));
                Assert.True(MaiTaiSystem.WaitFor(() => system.Beam.State == MTBRTLaserStates.On));

                IMTBRTLaserWavelengthTuner tuner = system.Get<IMTBRTLaserWavelengthTuner>("Tuner");
                List<int> settled = new List<int>();
                tuner.PositionSettledEvent += (c, position) => settled.Add(position);
                Assert.True(tuner.SetPosition(1000, MTBCmdSetModes.Default, 0));
                Assert.True(MaiTaiSystem.WaitFor(() => system.Beam.State == MTBRTLaserStates.Tuning));
                Assert.True(system.Received("WAV 1000"));
                // PositionSettledEvent must not fire while the controller still reports the old
                // wavelength.
                Assert.Empty(settled);
                Assert.True(MaiTaiSystem.WaitFor(() => settled.Contains(1000)));
                // Once settled, the GDD follows to the curve value for 1000 nm, interpolated
                // linearly between 900 and 1040 nm: 55 + 15 × 100 / 140 = 65.71.
                Assert.Equal(1000, tuner.GetPosition());
                // The curve gives 55 at 900 nm and 70 at 1040 nm.
                Assert.True(system.Received("CONT:MTRMOV 65.71"));
                Assert.True(MaiTaiSystem.WaitFor(() => system.Beam.State == MTBRTLaserStates.On));
            }
        }

        [Fact]
        public void GddMovesAndARefusedTargetIsRetriedOnceWithinTheNewRange()
        {
            using (MaiTaiSystem system = new MaiTaiSystem(prepare: c => c.SwitchOn(true, 800)))
            {
                IMTBRTLaserGddPrecompensation gdd = system.Get<IMTBRTLaserGddPrecompensation>("Gdd");
                // 6000 hundredths of a percent is sent as 60.00.
                Assert.True(gdd.SetPosition(6000, MTBCmdSetModes.Default, 0));
                Assert.True(system.Received("CONT:MTRMOV 60.00"));
                Assert.True(MaiTaiSystem.WaitFor(() => gdd.GetPosition() == 6000));

                system.Controller.GddMax = 50.0;
                Assert.True(gdd.SetPosition(7000, MTBCmdSetModes.Default, 0));
                Assert.True(system.Received("CONT:MTRMOV 50.00", 6000));
                IList<string> commands = system.Controller.Commands;
                // After the refused 70.00 the soft limits are read again and the target is clamped
                // once to the new maximum, 50.00; the interleaved DSMPOS polls are filtered out.
                Assert.Equal(new[] { "CONT:MTRMOV 70.00", "CONT:SLMIN?", "CONT:SLMAX?", "CONT:MTRMOV 50.00" },
                             commands.Skip(commands.IndexOf("CONT:MTRMOV 70.00")).Where(c => !c.StartsWith("CONT:DSMPOS")).Where(c => c.StartsWith("CONT:")).Take(4));
                // 50.00 % reads back as 5000 hundredths.
                Assert.True(MaiTaiSystem.WaitFor(() => gdd.GetPosition() == 5000));
            }
        }

        [Fact]
        public void StoredGddPositionIsInPercentAndTakenBackAtItsWavelength()
        {
            using (MaiTaiSystem system = new MaiTaiSystem(prepare: c => c.SwitchOn(true, 1020)))
            {
                IMTBRTLaserGddPrecompensation gdd = system.Get<IMTBRTLaserGddPrecompensation>("Gdd");
                IMTBRTLaserFeature tuner = system.Get<IMTBRTLaserFeature>("Tuner");
                // At 1020 nm, 4500 is sent as 45.00 and then stored for that wavelength.
                Assert.True(gdd.SetPosition(4500, MTBCmdSetModes.Default, 0));
                Assert.True(MaiTaiSystem.WaitFor(() => gdd.GetPosition() == 4500));
                Assert.True(gdd.StoreCurrentPosition());

                Assert.True(tuner.SetPosition(900, MTBCmdSetModes.Default, 0));
                // Tuning to 900 nm moves the GDD to the curve value there, 55.00, not to the
                // stored one.
                Assert.True(system.Received("CONT:MTRMOV 55.00", 10000));
                Assert.True(MaiTaiSystem.WaitFor(() => tuner.GetPosition() == 900, 10000));
                Assert.True(tuner.SetPosition(1020, MTBCmdSetModes.Default, 0));
                // Returning to 1020 nm sends the stored 45.00 a second time, so the count reaches
                // two; the first one came from the SetPosition above.
                Assert.True(MaiTaiSystem.WaitFor(() => system.Controller.Commands.Count(c => c == "CONT:MTRMOV 45.00") == 2, 10000));
            }
        }

        [Fact]
        public void ReadsOutputPowerPumpPowerAndWarmUp()
        {
            using (MaiTaiSystem system = new MaiTaiSystem(prepare: c => { c.SwitchOn(true, 800); c.OutputPower = 1.234; c.PumpPower = 12.5; }))
            {
                // The controller's power values appear scaled by 1000: 1.234 becomes 1234 and 12.5
                // becomes 12500.
                Assert.True(MaiTaiSystem.WaitFor(() => system.Get<IMTBRTLaserOutputPower>("OutputPower").GetPosition() == 1234));
                Assert.True(MaiTaiSystem.WaitFor(() => system.Get<IMTBRTLaserPumpPower>("PumpPower").GetPosition() == 12500));
                // A laser already switched on reports full warm-up without waiting.
                Assert.Equal(100, system.Get<IMTBRTLaserWarmupProgress>("Warmup").GetPosition());
            }
        }

        [Fact]
        public void PumpDitherSwitchesOnAndOff()
        {
            using (MaiTaiSystem system = new MaiTaiSystem(prepare: c => c.SwitchOn(true, 800)))
            {
                IMTBRTLaserOptimization optimization = system.Get<IMTBRTLaserOptimization>("Optimization");
                Assert.True(optimization.SetPosition(2, MTBCmdSetModes.Default, 0));
                Assert.True(system.Received("PDITHER 1"));
                Assert.True(MaiTaiSystem.WaitFor(() => optimization.GetPosition() == 2));
                Assert.True(optimization.SetPosition(1, MTBCmdSetModes.Default, 0));
                Assert.True(system.Received("PDITHER 0"));
                Assert.True(MaiTaiSystem.WaitFor(() => optimization.GetPosition() == 1));
                Assert.Equal("0", system.Controller["PDITHER"]);
            }

            // A controller that reports no shutter and servo bits is polled; the dither settles.
            using (MaiTaiSystem system = new MaiTaiSystem(prepare: c => { c.SwitchOn(true, 800); c.StatusWithoutShutterAndServo = true; }))
            {
                IMTBRTLaserOptimization optimization = system.Get<IMTBRTLaserOptimization>("Optimization");
                var settled = new List<int>();
                optimization.PositionSettledEvent += (c, position) => settled.Add(position);
                Assert.True(optimization.SetPosition(2, MTBCmdSetModes.Default, 0));
                Assert.True(system.Received("PDITHER 1"));
                // Settling on 2 shows the dither state is confirmed even without those status
                // bits.
                Assert.True(MaiTaiSystem.WaitFor(() => settled.Contains(2)));
            }
        }

        [Fact]
        public void KeyLockAndFaultShowInTheState()
        {
            using (MaiTaiSystem system = new MaiTaiSystem(prepare: c => c.KeyLocked = true))
            {
                // A locked key shows on the beam and on the laser alike, with no other flags.
                Assert.True(MaiTaiSystem.WaitFor(() => system.Beam.State == MTBRTLaserStates.KeyLocked));
                Assert.Equal(MTBRTLaserStates.KeyLocked, system.Laser.LaserState);
            }

            using (MaiTaiSystem system = new MaiTaiSystem(prepare: c => c.SwitchOn(true, 800)))
            {
                Assert.True(system.Get<IMTBRTLaserBeamOnOff>("BeamOnOff").SetPosition(2, MTBCmdSetModes.Default, 0));
                Assert.True(MaiTaiSystem.WaitFor(() => system.Beam.State == MTBRTLaserStates.On));
                system.Controller.Fault = 42;
                Assert.True(MaiTaiSystem.WaitFor(() => system.Beam.State == MTBRTLaserStates.Error));
                Assert.Equal(MTBRTLaserStates.Error, system.Laser.LaserState);
                Assert.Contains("SYST:ERR?", system.Controller.Commands);
                // The fault forces the shutter closed.
                Assert.True(system.Received("SHUT 0"));
            }
        }

        [Fact]
        public void WithoutDeepSeePowersOnAndTunes()
        {
            // The empty element string leaves out GddUnit, so no DeepSee is configured.
            using (MaiTaiSystem system = new MaiTaiSystem(string.Empty, c => c.SwitchOn(false, 920)))
            {
                Assert.Null(system.Laser.Device.GetComponent("Gdd"));
                Assert.True(system.Get<IMTBRTLaserPowerSwitch>("LaserPower").SetPosition(2, MTBCmdSetModes.Default, 0));
                IMTBRTLaserFeature tuner = system.Get<IMTBRTLaserFeature>("Tuner");
                Assert.True(MaiTaiSystem.WaitFor(() => system.Laser.LaserState == MTBRTLaserStates.On, 8000));
                // Power-on still tunes to the current wavelength, 920.
                Assert.True(system.Received("WAV 920"));
                Assert.True(tuner.SetPosition(1000, MTBCmdSetModes.Default, 0));
                Assert.True(MaiTaiSystem.WaitFor(() => tuner.GetPosition() == 1000));
                // No CONT: command is sent at all, neither at start-up nor after tuning.
                Assert.DoesNotContain(system.Controller.Commands, c => c.StartsWith("CONT:"));
            }
        }

        [Fact]
        public void InSightMotorControlSendsItsMoveWithoutWaitingForAnAnswer()
        {
            using (MaiTaiSystem system = new MaiTaiSystem(prepare: c => c.GddMax = 50.0))
            {
                // Both unit controls share one communication over the NLO device and are used
                // outside the laser features.
                SpectraCommunication communication = new SpectraCommunication((MTBCtrlDevice)system.Root.GetDeviceFullConfig("LaserNLO"));
                SpectraDeepSeeUnitControl inSight = new SpectraDeepSeeUnitControl_InSight(communication, "InSight");
                inSight.Min = 0;
                inSight.Max = 9000;
                inSight.RequestedValue = 7000;
                // The soft-limit answer is not read, so the move counts as started.
                Assert.True(inSight.WritePosition());
                Assert.True(inSight.IsMoving);
                Assert.Contains("CONT:MTRMOV 70.00", system.Controller.Commands);

                SpectraDeepSeeUnitControl maiTai = new SpectraDeepSeeUnitControl_MaiTai(communication, "MaiTai");
                maiTai.Min = 0;
                maiTai.Max = 9000;
                maiTai.RequestedValue = 7000;
                Assert.Throws<System.ArgumentOutOfRangeException>(() => maiTai.WritePosition());
            }
        }
    }
}
