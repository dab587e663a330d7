/*
 * Tests the LSM880 spectral group against a configuration of eight servos. Each test builds that
 * configuration on a device with its own ID, so servo motor state is not shared between tests.
 * Each test starts a root and drives the group in channel mode, in lambda-scan mode or through
 * single servos. It then reads the motors' step positions from ServoMotorStandIn by device and
 * component ID. Expected steps follow from the linear scales: the 400..700 nm servos move 10 steps
 * per nm, the 0..±60 nm wedges 50 steps per nm.
 */
namespace ZENLELIO.MTB.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Xunit;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControl;
    using ZENLELIO.MTB.StandIns;

    /// <summary>
    /// The spectral group with its eight coupled servos and the grating servo. Each
    /// servo runs over 0..3000 steps: short-side servos 400..700 nm, long-side ones 700..400 nm,
    /// the wedges 0..60 nm (short) and 0..-60 nm (long).
    /// </summary>
    public class SpectralGroupTests
    {
        /// <summary>
        /// Builds one servo component. Its ID is prefixed with MTBLSM880, its 0..3000 steps are
        /// scaled linearly from nmAtMin at step 0 to nmAtMax at step 3000, its partner goes into
        /// OppositeServo, and more is appended unchanged. For example, nmAtMin 700 and nmAtMax 400
        /// put 620 nm at (700 - 620) × 10 = 800 steps.
        /// </summary>
        private static string Servo(string cls, string name, double nmAtMin, double nmAtMax, string opposite, string more = "")
        {
            return "<Component Class='" + cls + "' ID='MTBLSM880" + name + "'><MinPosition>0</MinPosition><MaxPosition>3000</MaxPosition>" +
                   "<Scale Unit='nm' MinScaledValue='" + nmAtMin + "' MaxScaledValue='" + nmAtMax + "' MinADValue='0' MaxADValue='3000'/>" +
                   "<MinDistance>5</MinDistance><OppositeServo>MTBLSM880" + opposite + "</OppositeServo>" + more + "</Component>";
        }

        /// <summary>
        /// The spectral unit on a device of its own name, so that each test has fresh servo motors.
        /// </summary>
        private static string Unit(string device)
        {
            // Each prism and wedge name each other as AdditionalServo, and only the wedges are
            // marked piggyback. The long-side scales run downwards, mirroring the short side.
            const string Coupled = "MTBRTCtrlCoupledServoLSM880";
            return "<Device Class='MTBCtrlDevice' ID='" + device + "'>" +
                   "<Component Class='MTBRTCtrlSpectralGroup' ID='MTBLSM880SpectralGroup'/>" +
                   Servo(Coupled, "PinShort", 400, 700, "PinLong") + Servo(Coupled, "PinLong", 700, 400, "PinShort") +
                   Servo(Coupled, "ApertureShort", 400, 700, "ApertureLong") + Servo(Coupled, "ApertureLong", 700, 400, "ApertureShort") +
                   Servo("MTBRTCtrlPrismServoLSM880", "PrismShort", 400, 700, "PrismLong", "<AdditionalServo>MTBLSM880WedgeShort</AdditionalServo>") +
                   Servo("MTBRTCtrlPrismServoLSM880", "PrismLong", 700, 400, "PrismShort", "<AdditionalServo>MTBLSM880WedgeLong</AdditionalServo>") +
                   Servo("MTBRTCtrlWedgeServoLSM880", "WedgeShort", 0, 60, "WedgeLong", "<AdditionalServo>MTBLSM880PrismShort</AdditionalServo><IsPiggyback>true</IsPiggyback>") +
                   Servo("MTBRTCtrlWedgeServoLSM880", "WedgeLong", 0, -60, "WedgeShort", "<AdditionalServo>MTBLSM880PrismLong</AdditionalServo><IsPiggyback>true</IsPiggyback>") +
                   "</Device>";
        }

        private static MTBRTCtrlSpectralGroup Group(MTBCtrlRoot root)
        {
            return (MTBRTCtrlSpectralGroup)root.GetComponentFullConfig("MTBLSM880SpectralGroup");
        }

        private static MTBRTCtrlCoupledServoLSM880 Servo(MTBCtrlRoot root, string name)
        {
            return (MTBRTCtrlCoupledServoLSM880)root.GetComponentFullConfig("MTBLSM880" + name);
        }

        /// <summary>
        /// Looks the motor up by device ID plus full component ID, so the same servo on devices CM
        /// and SM are separate motors.
        /// </summary>
        private static int Motor(string device, string name)
        {
            return ServoMotorStandIn.Get(device + ".MTBLSM880" + name).Position;
        }

        /// <summary>
        /// Fills in a band without any checks, so invalid bands reach the group exactly as given.
        /// </summary>
        private static IMTBRTSpectralGroupBand Band(string detector, double shortWavelength, double longWavelength)
        {
            return new MTBRTSpectralGroupBand { DetectorID = detector, ShortWavelength = shortWavelength, LongWavelength = longWavelength };
        }

        /// <summary>
        /// Polls every 10 ms for up to 5000 ms and returns nothing, so a timeout only shows through
        /// the assertions that follow.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void ChannelModeLimitsTheBandsAndMovesTheServos()
        {
            using (MTBCtrlRoot root = TestSystem.Start(Unit("CM")))
            {
                MTBRTCtrlSpectralGroup group = Group(root);
                List<string> events = new List<string>();
                List<IMTBRTSpectralGroupBand> settled = null;
                // The handlers lock the list because events may arrive on another thread. The
                // settled handler also keeps the bands it reports.
                group.MTBRTChannelModeSettingsChangedEvent += (b, bl) => { lock (events) events.Add("changed"); };
                group.MTBRTOperationModeChangedEvent += m => { lock (events) events.Add(m.ToString()); };
                group.MTBRTChannelModeSettingsSettledEvent += (b, bl) => { lock (events) { events.Add("settled"); settled = b; } };

                // the short band reaches below what the short aperture allows (405 nm)
                var bands = new List<IMTBRTSpectralGroupBand> { Band("DLong", 620, 680), Band("DShort", 380, 500), Band("DCenter", 520, 600) };
                // The blocking wavelengths 550 and 420 nm go to the pins. The expected events are
                // the settings change, the switch to ChannelMode, then settled.
                Assert.True(group.SetChannelMode(MTBCmdSetModes.Default, bands, new List<double> { 550, 420 }));
                WaitFor(() => events.Count >= 3);

                Assert.Equal(new[] { "changed", "ChannelMode", "settled" }, events);
                Assert.Equal(MTBRTSpectralGroupOperationMode.ChannelMode, group.OperationMode);
                // The settled bands come back short, centre, long, whatever the input order. Only
                // the short band's 380 nm edge is raised, to 405 nm.
                Assert.Equal(new[] { 405.0, 500, 520, 600, 620, 680 },
                             settled.SelectMany(b => new[] { b.ShortWavelength, b.LongWavelength }));
                // short band: aperture 405 nm, prism 500 nm; long band: prism 620 nm, aperture 680 nm;
                // center 520..600 nm by the wedges (+20 nm, -20 nm); blockers 420 and 550 nm
                Assert.Equal(new[] { 50, 1000, 800, 200, 1000, 1000, 200, 1500 },
                             new[] { "ApertureShort", "PrismShort", "PrismLong", "ApertureLong", "WedgeShort", "WedgeLong", "PinShort", "PinLong" }
                             .Select(s => Motor("CM", s)));
                // The steps asserted above follow from the scales. The short aperture's 405 nm is
                // 50 steps, the short prism's 500 nm is 1000, the long prism's 620 nm is 800 and
                // the long aperture's 680 nm is 200. Each wedge's ±20 nm is 1000 steps, and the
                // pins' 420 nm and 550 nm are 200 and 1500. Here 500 nm of prism plus 20 nm of
                // wedge gives the centre band's 520 nm edge.
                Assert.Equal(520.0, Servo(root, "PrismShort").GetPosition("nm") + Servo(root, "WedgeShort").GetPosition("nm"), 6);

                // a band of no detector cannot be set; a client holding the lock keeps others out
                Assert.False(group.SetChannelMode(MTBCmdSetModes.Default, new List<IMTBRTSpectralGroupBand> { Band("D1", 500, 550) }, new List<double>()));
                // Once A holds the lock, a call from B throws ClntWrongLockingID and the short
                // prism stays at its 1000 steps.
                Assert.True(group.Lock("A"));
                MTBException e = Assert.Throws<MTBException>(() => group.SetChannelMode("B", MTBCmdSetModes.Default, bands, new List<double>()));
                Assert.Equal(MTBExceptionCode.ClntWrongLockingID, e.Code);
                Assert.Equal(1000, Motor("CM", "PrismShort"));
            }
        }

        [Fact]
        public void LambdaScanSetsPrismWedgeAndApertures()
        {
            using (MTBCtrlRoot root = TestSystem.Start(Unit("SM")))
            {
                MTBRTCtrlSpectralGroup group = Group(root);
                // Centre 540 nm, slit width 10, no blocking wavelengths.
                Assert.True(group.SetLambdaScan(MTBCmdSetModes.Default, 540, 10, new List<double>()));

                // The asserted steps in nm: prism 1100 is 510 nm, 30 below the centre. The
                // apertures' 1225 and 1175 are 522.5 nm and 582.5 nm. The long prism and long
                // wedge stay at 0.
                Assert.Equal(MTBRTSpectralGroupOperationMode.LambdaScan, group.OperationMode);
                // prism 30 nm below the centre, wedge at its 10 nm slit position, apertures 60 nm apart
                Assert.Equal(new[] { 1100, 2320, 1225, 1175, 0, 0 },
                             new[] { "PrismShort", "WedgeShort", "ApertureShort", "ApertureLong", "PrismLong", "WedgeLong" }
                             .Select(s => Motor("SM", s)));
                double center, width;
                List<double> blocking;
                group.GetLambdaScanSettings(out center, out width, out blocking);
                Assert.Equal(540.0, center);

                // the centre is limited to what the apertures and the prism slit distance allow
                Assert.True(group.SetLambdaScan(MTBCmdSetModes.Default, 300, 10, new List<double>()));
                group.GetLambdaScanSettings(out center, out width, out blocking);
                // A centre of 300 nm is not refused: SetLambdaScan returns true and raises the
                // centre to 430 nm. That is the same minimum the limits test reads for slit 5.
                Assert.Equal(430.0, center);
            }
        }

        [Fact]
        public void LimitsComeFromTheServoCalibrations()
        {
            using (MTBCtrlRoot root = TestSystem.Start(Unit("LIM")))
            {
                MTBRTCtrlSpectralGroup group = Group(root);
                // Detector IDs come back short, centre, long. Some limits sit 5 nm inside the
                // 400..700 nm scales. DShort's edges both start at 405 nm and DLong's both end at
                // 695 nm. DCenter's short edge starts at 405 and its long edge ends at 695. The
                // blocking range spans the full 400..700 nm.
                Assert.Equal(new[] { "DShort", "DCenter", "DLong" }, group.GetDetectorIDs());
                Assert.Equal(new[] { 405.0, 700, 405, 700 }, new[] { group.GetShortWavelengthMin("DShort"), group.GetShortWavelengthMax("DShort"), group.GetLongWavelengthMin("DShort"), group.GetLongWavelengthMax("DShort") });
                Assert.Equal(new[] { 405.0, 700, 400, 695 }, new[] { group.GetShortWavelengthMin("DCenter"), group.GetShortWavelengthMax("DCenter"), group.GetLongWavelengthMin("DCenter"), group.GetLongWavelengthMax("DCenter") });
                Assert.Equal(new[] { 400.0, 695, 400, 695 }, new[] { group.GetShortWavelengthMin("DLong"), group.GetShortWavelengthMax("DLong"), group.GetLongWavelengthMin("DLong"), group.GetLongWavelengthMax("DLong") });
                Assert.Equal(new[] { 400.0, 700 }, new[] { group.BlockingWavelengthMin, group.BlockingWavelengthMax });
                // Slit widths are 3, 5 and 10. For slit 5 the lambda-scan centre runs from 430 to
                // 670 nm.
                Assert.Equal(new[] { 3.0, 5, 10 }, group.GetAvailableSlitWidths());
                Assert.Equal(new[] { 430.0, 670 }, new[] { group.GetLambdaScanCenterWavelengthMin(5), group.GetLambdaScanCenterWavelengthMax(5) });
            }
        }

        [Fact]
        public void ManualMovesAreCheckedForCollisionsAndResetParksTheServos()
        {
            using (MTBCtrlRoot root = TestSystem.Start(Unit("COL")))
            {
                MTBRTCtrlSpectralGroup group = Group(root);
                MTBRTCtrlCoupledServoLSM880 apertureShort = Servo(root, "ApertureShort");
                MTBRTCtrlCoupledServoLSM880 apertureLong = Servo(root, "ApertureLong");
                // 200 steps on the long aperture's 700..400 scale are 680 nm. Moving a single
                // servo puts the group into Manual.
                Assert.True(apertureLong.SetPositionCmd(200, MTBCmdSetModes.Default, 1000));
                Assert.Equal(MTBRTSpectralGroupOperationMode.Manual, group.OperationMode);

                // 690 nm would come closer than 10 nm to the long aperture at 680 nm: shortened to 670 nm
                Assert.True(apertureShort.SetPositionCmd(2900, MTBCmdSetModes.Default, 1000));
                // On the 400..700 scale 2900 steps would be 690 nm. The call still succeeds but
                // stops at 2700 steps, which is 670 nm.
                Assert.Equal(2700, Motor("COL", "ApertureShort"));
                // a move around the group is stopped by its watch
                Assert.False(apertureShort.SetPositionCmdRaw(2850, MTBCmdSetModes.Default, 1000));
                Assert.Equal(2700, Motor("COL", "ApertureShort"));

                // Marking the pin motor uninitialized shows that Reset initializes the motors
                // again. Reset also returns the mode to None and drives the apertures back to step
                // 0, which is awaited because the move completes later.
                ServoMotorStandIn.Get("COL.MTBLSM880PinShort").IsInitialized = false;
                group.Reset();
                Assert.Equal(MTBRTSpectralGroupOperationMode.None, group.OperationMode);
                Assert.True(ServoMotorStandIn.Get("COL.MTBLSM880PinShort").IsInitialized);
                WaitFor(() => Motor("COL", "ApertureShort") == 0);
                Assert.Equal(new[] { 0, 0 }, new[] { Motor("COL", "ApertureShort"), Motor("COL", "ApertureLong") });
            }
        }

        [Fact]
        public void ServoCalibrationsConvertAndComeFromTheFile()
        {
            // Adds a separate device Grating with one grating servo on the same 400..700 nm scale,
            // so its calibration can be set beside a coupled servo's.
            string config = Unit("CAL") + "<Device Class='MTBCtrlDevice' ID='Grating'>" +
                            "<Component Class='MTBRTCtrlGratingServoLSM880' ID='GratingServo'><MinPosition>0</MinPosition><MaxPosition>3000</MaxPosition>" +
                            "<Scale Unit='nm' MinScaledValue='400' MaxScaledValue='700' MinADValue='0' MaxADValue='3000'/></Component></Device>";
            string directory;
            using (MTBCtrlRoot root = TestSystem.Start(config))
            {
                // Saved so that the second root starts from the same calibration files.
                directory = root.CalibrationDirectory;
                var wedge = (MTBRTCtrlWedgeServoLSM880)Servo(root, "WedgeShort");
                // The wedge reports 2270 steps for slit 5, and the prism reports a slit distance
                // of 30 nm for slit 10.
                Assert.Equal(2270, wedge.GetSlitPosition(5));
                Assert.Equal(40.82, wedge.LimitWL, 6);
                Assert.Equal(30.0, ((MTBRTCtrlPrismServoLSM880)Servo(root, "PrismShort")).GetSlitDistanceWL(10));

                // coupled servo: segments between the points
                MTBRTCtrlCoupledServoLSM880 pin = Servo(root, "PinShort");
                MTBRTCalibration data;
                Assert.True(pin.GetCalibration(out data));
                var curve = (MTBRTCalibrationListSimpleInOut)data.CalibrationList[0];
                // The asserted values fit end points at 400 nm/0 and 700 nm/3000 with the inserted
                // point (500 nm, 2000) between them. 450 nm lies halfway from 0 to 2000, giving
                // 1000, and 2500 lies halfway from 2000 to 3000, giving 600 nm.
                curve.CalibrationDataList.Insert(1, new MTBRTCalibrationListSimpleInOutValue(500, 2000));
                Assert.True(pin.SetCalibration(data));
                Assert.Equal(1000.0, pin.Calibration.GetAbsValueFromWaveLength(450), 6);
                Assert.Equal(600.0, pin.Calibration.GetWaveLengthFromAbsValue(2500), 6);

                // grating: one line through the points
                var grating = (MTBRTCtrlGratingServoLSM880)root.GetComponentFullConfig("GratingServo");
                Assert.True(grating.GetCalibration(out data));
                curve = (MTBRTCalibrationListSimpleInOut)data.CalibrationList[0];
                // The asserted values equal the least-squares line through (400, 0), (550, 1800)
                // and (700, 3000). That line has a slope of 10 steps per nm, gives 1600 at 550 nm
                // and puts step 0 at 390 nm. All three points reach the motor's CalibrationTable.
                curve.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(550, 1800));
                Assert.True(grating.SetCalibration(data) && grating.SendCalibrationToHardware(data));
                Assert.Equal(1600.0, grating.Calibration.GetAbsValueFromWaveLength(550), 6);
                Assert.Equal(3, ServoMotorStandIn.Get("Grating.GratingServo").CalibrationTable.Count);
                Assert.Equal(390.0, grating.GetPosition("nm"), 6);

                // the wedge's slit positions are read from its file
                string file = Path.Combine(directory, "MTBLSM880WedgeShort.xml");
                // Edits the saved wedge file inside the first root, changing 2270 to 2280, so the
                // second root's reading shows it uses the file.
                File.WriteAllText(file, File.ReadAllText(file).Replace("2270", "2280"));
                // a grating file of the older structure gets the neutral position
                file = Path.Combine(directory, "GratingServo.xml");
                File.WriteAllText(file, Regex.Replace(File.ReadAllText(file).Replace("1.0.2.0", "1.0.1.0"),
                                                      "<anyType xsi:type=\"MTBRTCalibrationListUniqueData\">.*?</anyType>", "",
                                                      RegexOptions.Singleline));
            }

            // A new device ID gives fresh motors, while passing directory makes the root reuse the
            // edited calibration files.
            using (MTBCtrlRoot root = TestSystem.Start(config.Replace("'CAL'", "'CAL2'"), directory))
            {
                Assert.Equal(2280, ((MTBRTCtrlWedgeServoLSM880)Servo(root, "WedgeShort")).GetSlitPosition(5));
                string text = File.ReadAllText(Path.Combine(directory, "GratingServo.xml"));
                Assert.Contains("1.0.2.0", text);
                Assert.Contains("NeutralPositionInSteps", text);
            }
        }
    }
}
