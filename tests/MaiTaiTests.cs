namespace ZENLELIO.MTB.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Xunit;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControl;

    /// <summary>
    /// The MaiTai laser with its DeepSee unit on the MaiTai stand-in (issue 6).
    /// </summary>
    public class MaiTaiTests
    {
        [Fact]
        public void StartUpReadsVersionRangesAndPositions()
        {
            using (MaiTaiSystem system = new MaiTaiSystem("<GddUnit>true</GddUnit><ValidatedVersion>2.0</ValidatedVersion>"))
            {
                Assert.Equal(new[] { "*IDN?", "TIM:WATC 0", "WAV:MIN?", "WAV:MAX?", "READ:WAV?", "CONT:SLMIN?", "CONT:SLMAX?",
                                     "CONT:DSMPOS?", "CONT:REMWAV 0" }, system.Controller.Commands.Take(9));
                IMTBRTLaserWavelengthTuner tuner = system.Get<IMTBRTLaserWavelengthTuner>("Tuner");
                int min, max;
                Assert.True(tuner.GetWavelengthLimits(out min, out max));
                Assert.Equal(new[] { 690, 1040 }, new[] { min, max });
                Assert.Equal(920, tuner.GetPosition());
                IMTBRTLaserGddPrecompensation gdd = system.Get<IMTBRTLaserGddPrecompensation>("Gdd");
                Assert.Equal(new[] { 525, 9575 }, new[] { gdd.MinPosition, gdd.MaxPosition });
                Assert.Equal(4000, gdd.GetPosition());
                Assert.True(ChameleonSystem.WaitFor(() => system.Laser.LaserState ==
                                                        (MTBRTLaserStates.Off | MTBRTLaserStates.ValidatedHardwareVersionMismatch)));
            }
        }
    
        [Fact]
        public void PowerOnWarmsUpTunesTo800SwitchesOnAndReturnsToTheWavelength()
        {
            using (MaiTaiSystem system = new MaiTaiSystem())
            {
                List<int> warmup = new List<int>();
                system.Get<MTBRTCtrlLaserWarmupProgressNLO>("Warmup").PositionChangedEvent += (c, p) => warmup.Add(p);
                IMTBRTLaserPowerSwitch power = system.Get<IMTBRTLaserPowerSwitch>("LaserPower");
                Assert.True(power.SetPosition(2, MTBCmdSetModes.Default, 0));
                Assert.True(ChameleonSystem.WaitFor(() => system.Laser.LaserState == MTBRTLaserStates.On, 10000));
                Assert.True(ChameleonSystem.WaitFor(() => system.Get<IMTBRTLaserFeature>("Tuner").GetPosition() == 920));
                Assert.Equal(100, warmup.Last());
                Assert.True(warmup.Count > 1 && warmup[0] < 100);
                Assert.Equal(2, power.GetPosition());

                Assert.True(power.SetPosition(1, MTBCmdSetModes.Default, 0));
                Assert.True(ChameleonSystem.WaitFor(() => power.GetPosition() == 1));
                Assert.Equal(MTBRTLaserStates.Off, system.Laser.LaserState);
                string[] steps = { "ON", "WAV 800", "MODE PPOW", "WAV 920", "OFF" };
                Assert.Equal(new[] { "ON", "WAV 800", "ON", "MODE PPOW", "WAV 920", "OFF" },
                             system.Controller.Commands.Where(steps.Contains));
            }
        }
    }
}
