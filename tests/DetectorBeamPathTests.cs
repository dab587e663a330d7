/*
 * Starts MTBCtrlRoot from small XML configurations through TestSystem.Start. It checks how
 * detection and beam-path components take their calibrations and link to each other. Objects
 * fetched with Get("Device.Component") live in static registries, so values written between two
 * starts are seen by the next root. Tests that restart pass the first root's CalibrationDirectory
 * back in, so the second start finds the stored files. Components with a "_2" suffix show how the
 * IDs they reference pick up that suffix.
 */
namespace ZENLELIO.MTB.Tests
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Xunit;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControl;
    using ZENLELIO.MTB.MicControlKernelCan29;
    using ZENLELIO.MTB.StandIns;

    public class DetectorBeamPathTests
    {
        /// <summary>
        /// The {0} placeholder takes the ID of the HV DAC, so one text serves a start with an
        /// existing DAC and one with a missing ID; ChS1 and ChS2 sit on input channels 3 and 4,
        /// which is how channel 3's corrections reach ChS1.
        /// </summary>
        private const string Quasar =
            "<Device Class='MTBRTCtrlDeviceLvdsGrabber36Ch' ID='Grabber'><SVB_Mapping/>" +
            "  <RtObjects><RtIoDetectorGroup ID='QuasarGroup'/><RtIoDac ID='QuasarHv' MinValue='0' MaxValue='1250'/></RtObjects>" +
            "</Device>" +
            "<Device Class='MTBCtrlDevice' ID='Detection'>" +
            "  <Component Class='MTBRTCtrlMetaDetectorQuasar' ID='MetaQuasar'>" +
            "    <RtDetectorGroupId>QuasarGroup</RtDetectorGroupId><RtHvGainDacId>{0}</RtHvGainDacId>" +
            "    <ChildDetector>ChS1</ChildDetector><ChildDetector>ChS2</ChildDetector>" +
            "  </Component>" +
            "  <Component Class='MTBRTCtrlDetector' ID='ChS1'><InputChannel>3</InputChannel></Component>" +
            "  <Component Class='MTBRTCtrlDetector' ID='ChS2'><InputChannel>4</InputChannel></Component>" +
            "</Device>";

        /// <summary>
        /// Only SecondaryBeamSplitter1_2 carries the suffix, so its successors are resolved with
        /// "_2" added, while SecondaryBeamSplitter2 takes its successors as written.
        /// </summary>
        private const string Changers =
            "<Device Class='MTBCtrlDevice' ID='ScanHead'>" +
            "  <Component Class='MTBRTCtrlMainBeamSplitterLSM880' ID='MainBeamSplitter'/>" +
            "  <Component Class='MTBRTCtrlTubeChangerLSM880' ID='TubeChanger'/>" +
            "  <Component Class='MTBRTCtrlBigSwitch' ID='BigSwitch'/>" +
            "  <Component Class='MTBRTCtrlSecondaryBeamSplitterLSM880' ID='SecondaryBeamSplitter1_2'>" +
            "    <TransmissionSuccessor>DetectorShort</TransmissionSuccessor><ReflectionSuccessor>SecondaryBeamSplitter2</ReflectionSuccessor>" +
            "  </Component>" +
            "  <Component Class='MTBRTCtrlSecondaryBeamSplitterLSM880' ID='SecondaryBeamSplitter2'>" +
            "    <TransmissionSuccessor>DetectorLong</TransmissionSuccessor>" +
            "  </Component>" +
            "  <Component Class='MTBRTCtrlCollimator' ID='Collimator'><MaxPosition>4000</MaxPosition></Component>" +
            "</Device>";

        [Fact]
        public void QuasarTakesItsCalibrationAndConfiguresEachChannel()
        {
            // These objects are fetched before any start and outlive each root, so the values set
            // on them below are present when the next system starts.
            DetectorStandIn channel1 = DetectorStandIn.Get("Detection.ChS1");
            DetectorStandIn channel2 = DetectorStandIn.Get("Detection.ChS2");
            string directory;
            // Started without a directory, the root still has a CalibrationDirectory, which is
            // kept for the restarts, and start-up writes MetaQuasar.xml into it from defaults.
            using (MTBCtrlRoot root = TestSystem.Start(string.Format(Quasar, "QuasarHv")))
            {
                directory = root.CalibrationDirectory;
                var quasar = (MTBRTCtrlMetaDetectorQuasar)root.GetComponentFullConfig("MetaQuasar");
                Assert.True(File.Exists(Path.Combine(directory, "MetaQuasar.xml")));
                Assert.True(quasar.HasHV);
                // With its DAC found, the meta detector's accessibility equals its device's.
                Assert.Equal(quasar.Device.Accessibility, quasar.Accessibility);
                Assert.Equal(900.0, quasar.FcsVoltage);
                Assert.Equal(3, DetectorStandIn.Get("Detection.MetaQuasar").Calibration.CalibrationList.Length);
                Assert.Equal(new[] { 0.0, 0.0, 1.0, 8.0 }, channel1.DigitalOffset);
            }

            // a calibration tool stores voltages and the corrections of input channel 3
            var calibration = new MTBRTDetectorMetaQuasarCalibration();
            Assert.True(calibration.LoadOrCreateCalibration(directory, "MetaQuasar"));
            MTBRTCalibration data;
            Assert.True(calibration.GetCalibration(out data));
            var unique = (MTBRTCalibrationListUniqueData)data.CalibrationList[0];
            unique.CalibrationUniqueDataValues.Find(v => v.Key == "FcsVoltage").Value = "750";
            unique.CalibrationUniqueDataValues.Find(v => v.Key == "PhotonCountingVoltage").Value = "820.5";
            // stored in the older structure, without the element width that start-up adds back
            unique.CalibrationUniqueDataValues.RemoveAll(v => v.Key == "ElementWidthNm");
            data.CalibrationInformation.StructureVersion = "1.0.1.0";
            ((MTBRTCalibrationListMetaDetector)data.CalibrationList[2]).Values.Add(
                new MTBRTCalibrationListMetaDetectorValue { InputChannelNo = 3, NullOffset = 2.5, GainCorrection = 1.2 });
            Assert.True(calibration.SetCalibration(data, "") && calibration.StoreToFile());
            // Both values are changed before the restart to show that start-up overwrites them:
            // ChS1's digital gain comes back as 1.0, and ChS2, which has no entry, returns to
            // offset 0 and gain 1.
            channel1.DigitalGain = 3.0;
            channel2.NullOffset = 7.0;

            // The DAC ID "NoSuchDac" names no configured object, so the detector has no HV and
            // reports exactly the flags asserted below.
            using (MTBCtrlRoot root = TestSystem.Start(string.Format(Quasar, "NoSuchDac"), directory))
            {
                var quasar = (MTBRTCtrlMetaDetectorQuasar)root.GetComponentFullConfig("MetaQuasar");
                Assert.False(quasar.HasHV);
                Assert.Equal(MTBAccessibility.Readable | MTBAccessibility.Writable | MTBAccessibility.Operational |
                             MTBAccessibility.MTBHardwareAvailable, quasar.Accessibility);
                Assert.Equal(750.0, quasar.FcsVoltage);
                Assert.Equal(820.5, quasar.PhotonCountingVoltage);
                Assert.Equal(new[] { 2.5, 1.2, 1.0 }, new[] { channel1.NullOffset, channel1.GainCorrection, channel1.DigitalGain });
                Assert.Equal(new[] { 0.0, 1.0 }, new[] { channel2.NullOffset, channel2.GainCorrection });
                Assert.Equal(2.5, ((MTBRTCtrlDetector)root.GetComponentFullConfig("ChS1")).NullOffset);
                string text = File.ReadAllText(Path.Combine(directory, "MetaQuasar.xml"));
                Assert.Contains("ElementWidthNm", text);
                Assert.Contains("1.0.2.0", text);
            }

            // a file that cannot be read: the voltages and the channels' corrections stay
            File.WriteAllText(Path.Combine(directory, "MetaQuasar.xml"), "<broken");
            channel1.NullOffset = 5.0;
            using (MTBCtrlRoot root = TestSystem.Start(string.Format(Quasar, "QuasarHv"), directory))
            {
                var quasar = (MTBRTCtrlMetaDetectorQuasar)root.GetComponentFullConfig("MetaQuasar");
                Assert.Equal(0.0, quasar.FcsVoltage);
                Assert.Equal(5.0, channel1.NullOffset);
                Assert.Equal(1.0, channel1.DigitalGain);
            }
        }

        [Fact]
        public void BeamshiftCompensatorHandsOutItsSuffixedAxesAndKeepsItsCalibration()
        {
            // The compensator's ID ends in "_2", and so do the axes it resolves: XAxisID
            // BeamshiftX yields BeamshiftX_2 although a plain BeamshiftX also exists, and
            // BeamshiftY yields BeamshiftY_2.
            const string Compensator =
                "<Device Class='MTBCtrlDevice' ID='Servos'>" +
                "  <Component Class='MTBRTCtrlStandAloneServoLSM' ID='BeamshiftX'/>" +
                "  <Component Class='MTBRTCtrlStandAloneServoLSM' ID='BeamshiftX_2'/>" +
                "  <Component Class='MTBRTCtrlStandAloneServoLSM' ID='BeamshiftY_2'/>" +
                "</Device>" +
                "<Device Class='MTBCtrlDevice' ID='ScanHead'>" +
                "  <Component Class='MTBRTCtrlBeamshiftCompensator' ID='Compensator_2'>" +
                "    <CalibrationDirectory>Beamshift</CalibrationDirectory><XAxisID>BeamshiftX</XAxisID><YAxisID>BeamshiftY</YAxisID>" +
                "  </Component>" +
                "</Device>";
            string directory;
            using (MTBCtrlRoot root = TestSystem.Start(Compensator))
            {
                directory = root.CalibrationDirectory;
                var compensator = (IMTBRTBeamshiftCompensator)root.GetComponentFullConfig("Compensator_2");
                Assert.Same(root.GetComponentFullConfig("BeamshiftX_2"), compensator.GetXPosControl());
                Assert.Same(root.GetComponentFullConfig("BeamshiftY_2"), compensator.GetYPosControl());

                // The CalibrationDirectory element is taken as a subfolder of the root's
                // calibration directory, and the file is named after the component's ID.
                Assert.True(File.Exists(Path.Combine(directory, "Beamshift", "Compensator_2.xml")));
                Assert.True(compensator.IsCalibrated());
                MTBRTCalibration data;
                Assert.True(compensator.GetCalibration(out data));
                var steps = (MTBRTCalibrationListBeamshift)data.CalibrationList[0];
                // The defaults hold a single entry: main beam splitter position 1 with zero steps
                // on both axes.
                Assert.Equal("1,0,0", string.Join(";", steps.Values.Select(v => v.MbsPosition + "," + v.XSteps + "," + v.YSteps)));

                steps.Values.Add(new MTBRTCalibrationListBeamshiftValue { MbsPosition = 2, XSteps = 15, YSteps = -7 });
                Assert.True(compensator.SetCalibration(data) && compensator.StoreToFile());
                // The list is cleared after storing, so the two entries found on the next start
                // can only come from the file.
                steps.Values.Clear();
                Assert.True(compensator.ReloadFromFile());
            }

            using (MTBCtrlRoot root = TestSystem.Start(Compensator, directory))
            {
                var compensator = (IMTBRTBeamshiftCompensator)root.GetComponentFullConfig("Compensator_2");
                MTBRTCalibration data;
                Assert.True(compensator.GetCalibration(out data));
                var steps = (MTBRTCalibrationListBeamshift)data.CalibrationList[0];
                Assert.Equal("1,0,0;2,15,-7", string.Join(";", steps.Values.Select(v => v.MbsPosition + "," + v.XSteps + "," + v.YSteps)));

                // Regenerating the standard data replaces the stored entries with the single
                // default one.
                Assert.True(compensator.GenerateStandardCalibrationData(""));
                Assert.True(compensator.GetCalibration(out data));
                Assert.Single(((MTBRTCalibrationListBeamshift)data.CalibrationList[0]).Values);
            }
        }

        [Fact]
        public void ZoomMagSendsItsCalibrationToTheServoBeforeStartUpFinishes()
        {
            const string Zoom =
                "<Device Class='MTBCtrlDevice' ID='Airyscan'>" +
                "  <Component Class='MTBRTCtrlAiryscanZoomMag' ID='ZoomMag'><MaxPosition>20000</MaxPosition></Component>" +
                "</Device>";
            // The servo object is fetched before start; when Start returns, the table already
            // holds the default curve's points 55→750 and 1300→15000 as input:output pairs.
            ServoMotorStandIn motor = ServoMotorStandIn.Get("Airyscan.ZoomMag");
            string directory;
            using (MTBCtrlRoot root = TestSystem.Start(Zoom))
            {
                directory = root.CalibrationDirectory;
                Assert.Equal("55:750;1300:15000", string.Join(";", motor.CalibrationTable.Select(p => p.Key + ":" + p.Value)));

                var zoom = (MTBRTCtrlAiryscanZoomMag)root.GetComponentFullConfig("ZoomMag");
                // 7875 maps back through the same line: 55 + (7875 − 750) · 1245 / 14250 = 677.5
                // mm.
                Assert.True(zoom.SetPositionCmd(7875, MTBCmdSetModes.Default, 1000));
                Assert.Equal(677.5, zoom.GetPosition("mm"), 6);

                MTBRTCalibration data;
                Assert.True(zoom.GetCalibration(out data));
                ((MTBRTCalibrationListSimpleInOut)data.CalibrationList[0]).CalibrationDataList[1].Output = 16000;
                Assert.True(zoom.SetCalibration(data) && zoom.StoreToFile());
            }

            // Clearing the table means the next assertion can only pass if the second start sent
            // the stored curve again, with its edited second output.
            motor.CalibrationTable = null;
            using (MTBCtrlRoot root = TestSystem.Start(Zoom, directory))
            {
                Assert.Equal("55:750;1300:16000", string.Join(";", motor.CalibrationTable.Select(p => p.Key + ":" + p.Value)));
            }
        }

        [Fact]
        public void BeamSplittersChangersAndCollimatorMoveAndReport()
        {
            using (MTBCtrlRoot root = TestSystem.Start(Changers))
            {
                var splitter = (IMTBRTSecondaryBeamSplitter)root.GetComponentFullConfig("SecondaryBeamSplitter1_2");
                // This splitter's "_2" suffix is added to both configured successor IDs.
                Assert.Equal("DetectorShort_2", splitter.GetTransmissionSuccessorID());
                Assert.Equal("SecondaryBeamSplitter2_2", splitter.GetReflectedSuccessorID());
                splitter = (IMTBRTSecondaryBeamSplitter)root.GetComponentFullConfig("SecondaryBeamSplitter2");
                Assert.Equal("DetectorLong", splitter.GetTransmissionSuccessorID());
                // The plain-named splitter keeps its transmission successor as written and, with
                // no reflection successor configured, returns null.
                Assert.Null(splitter.GetReflectedSuccessorID());

                short position = 2;
                // The pre-increment sets positions 3, 4, 5 and 6 in turn, and each is read back
                // from the changer and from the ScanHead CAN node under the changer's ID.
                foreach (string id in new[] { "MainBeamSplitter", "TubeChanger", "BigSwitch", "SecondaryBeamSplitter2" })
                {
                    var changer = (MTBCtrlChanger)root.GetComponentFullConfig(id);
                    Assert.True(changer.SetPosition(++position, MTBCmdSetModes.Default));
                    Assert.Equal(position, changer.GetPosition());
                    Assert.Equal(position, Can29Node.Get("ScanHead").GetPosition(id));
                }

                var collimator = (MTBRTCtrlCollimator)root.GetComponentFullConfig("Collimator");
                Assert.True(collimator.SetPositionCmd(1500, MTBCmdSetModes.Default, 1000));
                // 1500 lies within the configured MaxPosition of 4000 and reaches the servo
                // unchanged.
                Assert.Equal(1500, collimator.Position);
                Assert.Equal(1500, ServoMotorStandIn.Get("ScanHead.Collimator").Position);
            }
        }

        [Fact]
        public void LaserSafetyManagerGivesTheChangerPositionsOfAConfiguredModeOnly()
        {
            const string Safety =
                "<Device Class='MTBCtrlDevice' ID='Safety'><Component Class='MTBRTLaserSafetyManager' ID='LaserSafety'><SystemModes>" +
                "  <Mode Id='Scanning'><Changer MtbId='TubeChanger' Position='2'/><Changer MtbId='BigSwitch' Position='1'/></Mode>" +
                "</SystemModes></Component></Device>";
            using (MTBCtrlRoot root = TestSystem.Start(Safety))
            {
                var manager = (IMTBRTLaserSafetyManager)root.GetComponentFullConfig("LaserSafety");
                Assert.Equal(new Dictionary<string, int> { { "TubeChanger", 2 }, { "BigSwitch", 1 } },
                             manager.GetLaserSafetyModeChangerPositions(MTBRTLaserSafetyMode.Scanning));
                // A mode with no configuration yields an empty dictionary rather than null.
                Assert.Empty(manager.GetLaserSafetyModeChangerPositions(MTBRTLaserSafetyMode.Visual));
            }
        }
    }
}
