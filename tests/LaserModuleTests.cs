namespace ZENLELIO.MTB.Tests
{
    using System.IO;
    using System.Linq;
    using Xunit;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControl;
    using ZENLELIO.MTB.MicControlKernel;
    using ZENLELIO.MTB.MicControlKernelCan29;
    using ZENLELIO.MTB.MicControlKernelMDS;

    /// <summary>
    /// The visible laser module: lines, lasers, shutters, AOTF and its calibration.
    /// </summary>
    public class LaserModuleTests
    {
        /// <summary>
        /// Maps line intensities of 0..100 % onto AD values 0..1000.
        /// </summary>
        private const string Percent = "<Scale Unit='%' MinScaledValue='0' MaxScaledValue='100' MinADValue='0' MaxADValue='1000'/>";

        /// <summary>
        /// xUnit creates a new instance for every test, so these resets run before each one; one
        /// test compares ShutterStandIn.Log exactly.
        /// </summary>
        public LaserModuleTests()
        {
            AotfStandIn.Reset();
            ShutterStandIn.Reset();
        }

        /// <summary>
        /// Each line gets a beam named after the same number, which also serves as the beam's
        /// wavelength, so Line("488") yields Line488 on Beam488 at 488.
        /// </summary>
        private static string Line(string beam)
        {
            return "<Component Class='MTBRTCtrlLaserLine' ID='Line" + beam + "'><BeamID>Beam" + beam + "</BeamID>" + Percent + "</Component>" +
                   "<Component Class='MTBRTCtrlLaserBeam' ID='Beam" + beam + "'><Wavelength>" + beam + "</Wavelength></Component>";
        }

        private static string Channel(int id)
        {
            return "<Channel Class='MTBRTCtrlAOTFChannelLsmMds' ID='Ch" + id + "'><AOTFChannelId>" + id + "</AOTFChannelId>" +
                   "<MDSLineId>" + id + "</MDSLineId></Channel>";
        }

        /// <summary>
        /// An RGB module: LaserVis (488, 561) on a CAN relais switch, Laser405 with its shutter on
        /// a plain switch, a main shutter, an AOTF on its own plain switch with three channels on MDS
        /// lines 1..3.
        /// </summary>
        private static string Rgb(string can29 = "<Device Class='MTBCtrlCan29Device' ID='Can29'><Component Class='MTBRTCtrlCan29StandAloneRelais' ID='RelaisVis'/></Device>",
                                  string channels = null, string extraLine = "")
        {
            // By default the module has three channels and the CAN relais; an empty can29 leaves
            // RelaisVis unconfigured, and extraLine is placed among the lines without any
            // LaserLine entry in the AOTF.
            return "<Device Class='MTBRTCtrlDeviceLaserModuleRGB' ID='LaserModuleRGB'>" + can29 +
                   "<Device Class='MTBRTCtrlDeviceMDS' ID='MDS'>" +
                   "  <Line MDSLineId='1' MinFrequency='50' MaxFrequency='250'/><Line MDSLineId='2' MinFrequency='50' MaxFrequency='250'/>" +
                   "  <Line MDSLineId='3' MinFrequency='50' MaxFrequency='250'/></Device>" +
                   "<Component Class='MTBRTCtrlInternalShutter' ID='MainShutter'/>" +
                   "<Component Class='MTBRTCtrlInternalShutter' ID='Shutter405'/>" +
                   "<Component Class='MTBRTCtrlLaserLSM' ID='LaserVis'><Beam>Beam488</Beam><Beam>Beam561</Beam><OnOffSwitch>SwitchVis</OnOffSwitch></Component>" +
                   "<Component Class='MTBRTCtrlLaserLSM' ID='Laser405'><Beam>Beam405</Beam><OnOffSwitch>Switch405</OnOffSwitch><Shutter>Shutter405</Shutter></Component>" +
                   Line("405") + Line("488") + Line("561") + extraLine +
                   "<Component Class='MTBRTCtrlLaserModuleRGB' ID='LaserModule'><MainShutter>MainShutter</MainShutter>" +
                   "  <OnOffSwitches><OnOffSwitch Class='MTBRTCtrlCanOnOffSwitch' ID='SwitchVis'><CanMtbId>RelaisVis</CanMtbId></OnOffSwitch>" +
                   "    <OnOffSwitch Class='MTBRTCtrlOnOffSwitch' ID='Switch405'/><OnOffSwitch Class='MTBRTCtrlOnOffSwitch' ID='SwitchAotf'/></OnOffSwitches>" +
                   "  <AOTF Class='MTBRTCtrlAOTFLsmMds' ID='AOTF'><OnOffSwitch>SwitchAotf</OnOffSwitch>" + (channels ?? Channel(1) + Channel(2) + Channel(3)) +
                   "    <LaserLine BeamID='Beam488' Channel='1' MinFrequency='190' MaxFrequency='210'/>" +
                   "    <LaserLine BeamID='Beam561' Channel='3' MinFrequency='150' MaxFrequency='170'/>" +
                   "    <LaserLine BeamID='Beam405' Channel='3' MinFrequency='215' MaxFrequency='235'/></AOTF></Component>" +
                   "</Device>";
        }

        /// <summary>
        /// 195 falls inside the 190..210 window given for Beam488, so the 488 line is matched to
        /// Ch2 by frequency ahead of its configured channel 1.
        /// </summary>
        private static MTBCtrlRoot StartRgb()
        {
            // The 488 line's frequency is already on MDS line 2.
            AotfStandIn.Get("LaserModuleRGB.MDS.2").Frequency = 195;
            return TestSystem.Start(Rgb());
        }

        private static T Get<T>(MTBCtrlRoot root, string id) where T : class
        {
            return root.GetComponentFullConfig(id) as T;
        }

        private static AotfStandIn Aotf(string channel)
        {
            return AotfStandIn.Get("LaserModuleRGB." + channel);
        }

        private static int RelaisPosition()
        {
            return Can29Node.Get("LaserModuleRGB.Can29").GetPosition("RelaisVis");
        }

        [Fact]
        public void StartLinksLinesChannelsLasersAndSwitches()
        {
            using (MTBCtrlRoot root = StartRgb())
            {
                var line488 = Get<MTBRTCtrlLaserLine>(root, "Line488");
                var line561 = Get<MTBRTCtrlLaserLine>(root, "Line561");
                var line405 = Get<MTBRTCtrlLaserLine>(root, "Line405");
                var laserVis = Get<MTBRTCtrlLaserLSM>(root, "LaserVis");
                var laser405 = Get<MTBRTCtrlLaserLSM>(root, "Laser405");

                // By frequency, by configured channel, then the free one.
                Assert.Equal("Ch2", line488.AOTFLaserLine.AOTFChannel.ID);
                // 561 keeps its configured channel 3; 405, also configured for 3, finds it taken
                // and gets the only free one, Ch1.
                Assert.Equal("Ch3", line561.AOTFLaserLine.AOTFChannel.ID);
                Assert.Equal("Ch1", line405.AOTFLaserLine.AOTFChannel.ID);
                Assert.Same(line488.AOTFLaserLine, line488.AOTFLaserLine.AOTFChannel.AOTFLaserLine);
                Assert.Equal(488.0, line488.AOTFLaserLine.Wavelength);
                // Indices 1, 2 and 3 go to 488, 561 and 405 in the order of the matching steps
                // above, not by channel number.
                Assert.Equal(new[] { 1, 2, 3 }, new[] { line488, line561, line405 }.Select(l => l.AOTFLaserLine.CurrentSetting.AllocationIndex));
                Assert.Equal(MTBAOTFControlMode.Software, AotfStandIn.Get("LaserModuleRGB.MDS").ControlMode);

                Assert.Same(laserVis, line488.Laser);
                Assert.Same(laserVis, line561.Laser);
                Assert.Same(laser405, line405.Laser);
                Assert.Equal("SwitchVis", laserVis.OnOffSwitch.UniqueName);
                Assert.Equal("Switch405", laser405.OnOffSwitch.UniqueName);
                // The CAN switch got its relais and booted: the laser is off.
                Assert.Equal(1, RelaisPosition());
                Assert.Equal(MTBOnOff.Off, laserVis.GetOnOff());
            }
        }

        [Fact]
        public void AppliedSettingReachesChannelsLasersAndShutters()
        {
            using (MTBCtrlRoot root = StartRgb())
            {
                var module = Get<MTBRTCtrlLaserModuleRGB>(root, "LaserModule");
                var laser405 = Get<MTBRTCtrlLaserLSM>(root, "Laser405");
                ShutterStandIn shutter405 = ShutterStandIn.Get("LaserModuleRGB.Shutter405");
                ShutterStandIn mainShutter = ShutterStandIn.Get("LaserModuleRGB.MainShutter");
                // The main shutter is opened first with no locking ID and stays open through the
                // test, as the log at the end confirms.
                Assert.True(module.SetMainShutterState(null, true, MTBCmdSetModes.Default, 0));

                // All lines off: executed, but not settled.
                Assert.True(module.SetSetting(module.GetCurrentSetting(), null, MTBCmdSetModes.Default, 2000));
                Assert.True(module.IsBusy);
                Assert.False(module.SettledEvent.WaitOne(0));

                // A line switched on switches its laser on.
                IMTBRTLaserModuleSetting setting = module.GetCurrentSetting();
                Assert.True(setting.SetLineOnOff("Line488", MTBOnOff.On));
                Assert.True(setting.SetLineIntensity("Line488", 40));
                // Switching Line488 on sets Ch2 on at 40 and moves the relais to 2 through
                // LaserVis's CAN switch, while Ch1 stays off.
                Assert.True(module.SetSetting(setting, null, MTBCmdSetModes.Default, 2000));
                Assert.Equal(MTBOnOff.On, Aotf("Ch2").OnOff);
                Assert.Equal(40.0, Aotf("Ch2").Intensity);
                Assert.Equal(MTBOnOff.Off, Aotf("Ch1").OnOff);
                Assert.Equal(2, RelaisPosition());
                Assert.False(module.IsBusy);
                Assert.True(module.SettledEvent.WaitOne(0));
                MTBOnOff onOff;
                Assert.True(module.GetCurrentSetting().GetLineOnOff("Line488", out onOff));
                Assert.Equal(MTBOnOff.On, onOff);

                // A laser switched on with its shutter open: the shutter opens after the laser.
                bool? shutterOpenAtSwitch = null;
                // The handler records the shutter's state at the moment the laser changes, so the
                // order of laser and shutter can be checked.
                laser405.MTBRTLaserOnOffChangedEvent += (l, o) => shutterOpenAtSwitch = shutter405.IsOpen;
                var laserSetting = new MTBRTLaserSetting("Laser405") { OnOff = MTBOnOff.On, ShutterIsOpen = true };
                Assert.True(module.SetSetting(laserSetting, null, MTBCmdSetModes.Default, 2000));
                Assert.False(shutterOpenAtSwitch);
                Assert.True(shutter405.IsOpen);
                Assert.Equal(MTBOnOff.On, laser405.GetOnOff());

                // Switched off with its shutter closed: the shutter closes before the laser.
                laserSetting = new MTBRTLaserSetting("Laser405") { OnOff = MTBOnOff.Off, ShutterIsOpen = false };
                Assert.True(module.SetSetting(laserSetting, null, MTBCmdSetModes.Default, 2000));
                // Still false, because the value was overwritten at switch-off, when the shutter
                // was already closed.
                Assert.False(shutterOpenAtSwitch);
                Assert.Equal(MTBOnOff.Off, laser405.GetOnOff());
                Assert.True(mainShutter.IsOpen);
                // The log must hold exactly these three operations: no other shutter was opened or
                // closed, and the 405 shutter closed only once.
                Assert.Equal(new[] { "LaserModuleRGB.MainShutter open", "LaserModuleRGB.Shutter405 open", "LaserModuleRGB.Shutter405 close" },
                             ShutterStandIn.Log);
            }
        }

        [Fact]
        public void DirectControlReachesTheHardwareAndRefusesWhenNotAllowed()
        {
            using (MTBCtrlRoot root = StartRgb())
            {
                var module = Get<MTBRTCtrlLaserModuleRGB>(root, "LaserModule");
                var line = Get<MTBRTCtrlLaserLine>(root, "Line561");
                var laser = Get<MTBRTCtrlLaserLSM>(root, "Laser405");

                // "A" is accepted as a locking ID before any lock has been taken.
                Assert.True(module.SetLineOnOff(line, "A", MTBOnOff.On, MTBCmdSetModes.Default, 0));
                Assert.True(module.SetLinePosition(line, "A", 25, "%", MTBCmdSetModes.Default, 0));
                Assert.Equal(MTBOnOff.On, Aotf("Ch3").OnOff);
                Assert.Equal(25.0, Aotf("Ch3").Intensity);
                // Another line switched on and off leaves the AOTF's switch on for this one.
                var line488 = Get<MTBRTCtrlLaserLine>(root, "Line488");
                Assert.True(module.SetLineOnOff(line488, "A", MTBOnOff.On, MTBCmdSetModes.Default, 0));
                Assert.True(module.SetLineOnOff(line488, "A", MTBOnOff.Off, MTBCmdSetModes.Default, 0));
                // All three channels belong to one AOTF with a single switch, which stays on while
                // Line561 is on.
                Assert.Equal(MTBOnOff.On, line.AOTFLaserLine.AOTF.OnOffSwitch.OnOff);
                Assert.True(module.SetLaserOnOff(laser, "A", MTBOnOff.On, MTBCmdSetModes.Default, 0));
                Assert.Equal(MTBOnOff.On, laser.GetOnOff());
                Assert.True(module.SetLaserShutterState(laser, "A", true, MTBCmdSetModes.Default, 0));
                Assert.True(ShutterStandIn.Get("LaserModuleRGB.Shutter405").IsOpen);
                Assert.True(module.SetMainShutterState("A", true, MTBCmdSetModes.Default, 0));
                Assert.True(ShutterStandIn.Get("LaserModuleRGB.MainShutter").IsOpen);

                // Once the module is locked by "A", another ID fails with WrongLockingID, no ID
                // fails with Locked, and "A" itself still works.
                Assert.True(module.Lock("A"));
                Assert.Equal(MTBExceptionCode.WrongLockingID, Assert.Throws<MTBException>(
                    () => module.SetLineOnOff(line, "B", MTBOnOff.Off, MTBCmdSetModes.Default, 0)).Code);
                Assert.Equal(MTBExceptionCode.Locked, Assert.Throws<MTBException>(
                    () => module.SetLaserOnOff(laser, null, MTBOnOff.Off, MTBCmdSetModes.Default, 0)).Code);
                Assert.True(module.SetLinePosition(line, "A", 50, "%", MTBCmdSetModes.Default, 0));
            }

            // A line whose beam no AOTF carries is not active; a module without its CAN device is
            // not accessible.
            using (MTBCtrlRoot root = TestSystem.Start(Rgb(extraLine: Line("633"))))
            {
                var module = Get<MTBRTCtrlLaserModuleRGB>(root, "LaserModule");
                Assert.Equal(MTBExceptionCode.NotActive, Assert.Throws<MTBException>(() => module.SetLineOnOff(
                    Get<MTBRTCtrlLaserLine>(root, "Line633"), null, MTBOnOff.On, MTBCmdSetModes.Default, 0)).Code);
                // Settings leave it out.
                IMTBRTLaserModuleSetting setting = module.GetCurrentSetting();
                Assert.False(setting.SetLineOnOff("Line633", MTBOnOff.On));
                Assert.True(setting.SetLineOnOff("Line488", MTBOnOff.On));
                // The remaining lines of the setting still apply.
                Assert.True(module.SetSetting(setting, null, MTBCmdSetModes.Default, 2000));
            }
            using (MTBCtrlRoot root = TestSystem.Start(Rgb(can29: string.Empty)))
            {
                var module = Get<MTBRTCtrlLaserModuleRGB>(root, "LaserModule");
                // The whole module is refused, so even a call on Line488, whose channel exists,
                // fails.
                Assert.Equal(MTBExceptionCode.AccessDenied, Assert.Throws<MTBException>(() => module.SetLinePosition(
                    Get<MTBRTCtrlLaserLine>(root, "Line488"), null, 10, "%", MTBCmdSetModes.Default, 0)).Code);
            }
        }

        [Fact]
        public void AllLinesOffAndShutDown()
        {
            // Not wrapped in using, because Dispose is called partway through to check what
            // shut-down leaves in the hardware.
            MTBCtrlRoot root = StartRgb();
            var module = Get<MTBRTCtrlLaserModuleRGB>(root, "LaserModule");
            foreach (string id in new[] { "Line405", "Line488", "Line561" })
            {
                module.SetLineOnOff(Get<MTBRTCtrlLaserLine>(root, id), null, MTBOnOff.On, MTBCmdSetModes.Default, 0);
                module.SetLinePosition(Get<MTBRTCtrlLaserLine>(root, id), null, 60, "%", MTBCmdSetModes.Default, 0);
            }
            // Switching all lines off turns each channel off but keeps its intensity, as the 60 on
            // Ch1 shows.
            Assert.True(module.SwitchAllLinesOff(null, MTBCmdSetModes.Default, 0));
            Assert.All(new[] { "Ch1", "Ch2", "Ch3" }, c => Assert.Equal(MTBOnOff.Off, Aotf(c).OnOff));
            Assert.Equal(60.0, Aotf("Ch1").Intensity);

            module.SetLaserOnOff(Get<MTBRTCtrlLaserLSM>(root, "LaserVis"), null, MTBOnOff.On, MTBCmdSetModes.Default, 0);
            module.SetLineOnOff(Get<MTBRTCtrlLaserLine>(root, "Line488"), null, MTBOnOff.On, MTBCmdSetModes.Default, 0);
            // Disposing with LaserVis and Line488 on turns the relais back to 1 and leaves each
            // channel off with intensity 0.
            root.Dispose();
            Assert.Equal(1, RelaisPosition());
            Assert.All(new[] { "Ch1", "Ch2", "Ch3" }, c => Assert.Equal(MTBOnOff.Off, Aotf(c).OnOff));
            Assert.All(new[] { "Ch1", "Ch2", "Ch3" }, c => Assert.Equal(0.0, Aotf(c).Intensity));
            // After disposal the module refuses even an empty setting.
            Assert.False(module.SetSetting(new MTBRTLaserModuleSetting(), null, MTBCmdSetModes.Asynchronous, 0));
        }

        [Fact]
        public void AotfCalibrationIsCreatedWithDefaultsAndSentToTheChannels()
        {
            using (MTBCtrlRoot root = StartRgb())
            {
                var module = Get<MTBRTCtrlLaserModuleRGB>(root, "LaserModule");
                // Start-up writes LaserModule.xml from defaults and sends the values to the MDS
                // lines of the matched channels.
                Assert.True(File.Exists(Path.Combine(root.CalibrationDirectory, "LaserModule.xml")));
                Assert.True(module.IsCalibrated());
                // 488 nm on channel 2 (MDS line 2), 405 nm on channel 1.
                Assert.Equal(200.0, AotfStandIn.Get("LaserModuleRGB.MDS.2").Frequency);
                Assert.Equal(20.0, AotfStandIn.Get("LaserModuleRGB.MDS.2").Power);
                Assert.Equal(210.0, AotfStandIn.Get("LaserModuleRGB.MDS.1").Frequency);
                Assert.Equal(22.0, AotfStandIn.Get("LaserModuleRGB.MDS.1").Power);
                Assert.Equal(0.0, AotfStandIn.Get("LaserModuleRGB.MDS.3").Frequency);
            }
        }

        [Fact]
        public void CalibrationSkipsAChannelWithoutLine()
        {
            // Two channels for three lines: only the 488 line gets one (by frequency), Ch1 none.
            AotfStandIn.Get("LaserModuleRGB.MDS.2").Frequency = 195;
            // With Ch3 left out, the 405 line's configured channel 3 does not exist, and the line
            // does not fall back to the free Ch1.
            using (MTBCtrlRoot root = TestSystem.Start(Rgb(channels: Channel(1) + Channel(2))))
            {
                Assert.Null(Get<MTBRTCtrlLaserLine>(root, "Line405").AOTFLaserLine.AOTFChannel);
                Assert.Equal(200.0, AotfStandIn.Get("LaserModuleRGB.MDS.2").Frequency);
                Assert.Equal(0.0, AotfStandIn.Get("LaserModuleRGB.MDS.1").Frequency);
            }
        }

        [Fact]
        public void NloModuleStartsWithTheNloLaserOfItsLaserDevice()
        {
            // The NLO module nests the Chameleon laser device from ChameleonSystem.Configuration,
            // with SwitchNLO as the laser's on/off switch, and maps its single line onto AOM
            // channel 1 with a 0..0 frequency window.
            string module = "<Device Class='MTBRTCtrlDeviceLaserModuleNLO' ID='LaserModuleNLO'><Device Class='MTBCtrlCan29Device' ID='Can29'/>" +
                            ChameleonSystem.Configuration("<OnOffSwitch>SwitchNLO</OnOffSwitch>") +
                            "<Component Class='MTBRTCtrlLaserLine' ID='LineNLO'><BeamID>Beam</BeamID>" + Percent + "</Component>" +
                            "<Component Class='MTBRTCtrlLaserModuleNLO' ID='LaserModule'>" +
                            "  <OnOffSwitches><OnOffSwitch Class='MTBRTCtrlOnOffSwitch' ID='SwitchNLO'/></OnOffSwitches>" +
                            "  <AOTF Class='MTBRTCtrlAOTFLsmMds' ID='AOM'>" + Channel(1) +
                            "    <LaserLine BeamID='Beam' Channel='1' MinFrequency='0' MaxFrequency='0'/></AOTF></Component></Device>";
            using (MTBCtrlRoot root = TestSystem.Start(module))
            {
                var line = Get<MTBRTCtrlLaserLine>(root, "LineNLO");
                var laser = Get<MTBRTCtrlLaserNLO>(root, "Chameleon");
                // The line names no laser, yet it is linked to the Chameleon of the module's laser
                // device.
                Assert.Same(laser, line.Laser);
                Assert.Equal("Ch1", line.AOTFLaserLine.AOTFChannel.ID);
                // 800 equals the tuner position the Chameleon tests read at start-up.
                Assert.Equal(800.0, line.AOTFLaserLine.Wavelength);
                Assert.Equal("SwitchNLO", laser.OnOffSwitch.UniqueName);
            }
        }
    }
}
