/*
 * Tests for the argon and HeNe laser components, built from the XML configurations below. Argon
 * tests preset and read the DAC, filter and relay positions on the CAN node of the
 * DeviceArgonRemote device, start the system, then check that component calls and node positions
 * agree. HeNe tests read the values of the RT switches named in the configuration. Values are
 * preset on the node before the root starts, because several assertions depend on what the
 * components find at boot.
 */
namespace ZENLELIO.MTB.Tests
{
    using System;
    using Xunit;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControl;
    using ZENLELIO.MTB.MicControlKernelCan29;
    using ZENLELIO.MTB.MTBRT.Kernel;

    public class ArgonHeNeTests
    {
        /// <summary>
        /// Configuration text with a {0} placeholder for the power switch ID, so one test can name
        /// an existing switch and another a missing one.
        /// </summary>
        private const string HeNe =
            "<Device Class='MTBRTCtrlDeviceLVDSLaserModuleRGB' ID='LaserInterface'>" +
            "  <RtObjects><RtIoSwitch ID='HeNe20'/><RtIoSwitch ID='HeNe50'/><RtIoSwitch ID='HeNe80'/><RtIoSwitch ID='HeNePower'/></RtObjects>" +
            "</Device>" +
            "<Device Class='MTBCtrlDevice' ID='LaserModuleRGB'>" +
            "  <Component Class='MTBRTCtrlLaserHeNeLmV' ID='HeNe633'>" +
            "    <PulsedSwitch1>HeNe20</PulsedSwitch1><PulsedSwitch2>HeNe50</PulsedSwitch2><PulsedSwitch3>HeNe80</PulsedSwitch3>" +
            "    <PowerSwitch>{0}</PowerSwitch>" +
            "  </Component>" +
            "</Device>";

        /// <summary>
        /// The DAC scales map 0..1000 AD units to 0..100 mW for power and nominal power, and to
        /// 0..10000 mA for tube current; the MaxPosition values cap the usable range.
        /// </summary>
        private const string Argon =
            "<Device Class='MTBRTCtrlDeviceLaserModuleRGB' ID='LaserModuleRGB'>" +
            "  <Device Class='MTBCtrlCan29Device' ID='DeviceArgonRemote'>" +
            "    <Component Class='MTBRTCtrlCan29StandAloneDAC' ID='ArgonPower'><MaxPosition>1000</MaxPosition>" +
            "      <Scale Unit='mW' MinScaledValue='0' MaxScaledValue='100' MinADValue='0' MaxADValue='1000'/></Component>" +
            "    <Component Class='MTBRTCtrlCan29StandAloneDAC' ID='ArgonCurrent'><MaxPosition>500</MaxPosition>" +
            "      <Scale Unit='mA' MinScaledValue='0' MaxScaledValue='10000' MinADValue='0' MaxADValue='1000'/></Component>" +
            "    <Component Class='MTBRTCtrlCan29StandAloneDAC' ID='ArgonNominal'><MaxPosition>1000</MaxPosition>" +
            "      <Scale Unit='mW' MinScaledValue='0' MaxScaledValue='100' MinADValue='0' MaxADValue='1000'/></Component>" +
            "    <Component Class='MTBRTCtrlArgonLaserStateRelais' ID='ArgonState'/>" +
            "    <Component Class='MTBRTCtrlArgonFilter' ID='ArgonFilter'><MaxPosition>4</MaxPosition></Component>" +
            "  </Device>" +
            "  <Component Class='MTBRTCtrlLaserArgon' ID='Argon'><OnOffSwitch>ArgonSwitch</OnOffSwitch>" +
            "    <PowerDacID>ArgonPower</PowerDacID><AmperageDacID>ArgonCurrent</AmperageDacID>" +
            "    <NominalLaserPowerDAC>ArgonNominal</NominalLaserPowerDAC></Component>" +
            "  <Component Class='MTBRTCtrlLaserModuleRGB' ID='LaserModule'><OnOffSwitches>" +
            "    <OnOffSwitch Class='MTBRTCtrlLaserArgonRemoteOnOffSwitch' ID='ArgonSwitch'><CanMtbId>ArgonState</CanMtbId></OnOffSwitch>" +
            "  </OnOffSwitches><AOTF Class='MTBRTCtrlAOTF' ID='AOTF'/></Component>" +
            "</Device>";

        private static Can29Node ArgonNode
        {
            // The node path joins the outer and inner device IDs of the Argon configuration.
            get { return Can29Node.Get("LaserModuleRGB.DeviceArgonRemote"); }
        }

        [Fact]
        public void ArgonSetsAndReadsPowerAndTubeCurrentThroughItsDacs()
        {
            // 300 AD units on the nominal DAC read as 30 mW through its scale, which the
            // NominalPowerMilliWatts assertion expects.
            ArgonNode.SetPosition("ArgonNominal", 300);
            using (MTBCtrlRoot root = TestSystem.Start(Argon))
            {
                var argon = (IMTBRTLaserArgon)root.GetComponentFullConfig("Argon");
                // 20 mW through the 100 mW / 1000 AD scale gives 20 * 1000 / 100 = 200 on the
                // power DAC.
                Assert.True(argon.SetPowerMilliWatts(20));
                Assert.Equal(200, ArgonNode.GetPosition("ArgonPower"));
                Assert.Equal(20, argon.GetPowerMilliWatts());
                // The expected results: repeating the current value returns false, and 120 mW,
                // above the 100 mW maximum, is refused with the power still reading 20.
                Assert.False(argon.SetPowerMilliWatts(20));
                Assert.False(argon.SetPowerMilliWatts(120));
                Assert.Equal(20, argon.GetPowerMilliWatts());

                // 4000 mA through the 10000 mA / 1000 AD scale gives 400 on the current DAC.
                Assert.True(argon.SetTubeCurrentMilliAmpere(4000));
                Assert.Equal(400, ArgonNode.GetPosition("ArgonCurrent"));
                Assert.Equal(4000, argon.GetTubeCurrentMilliAmpere());

                Assert.Equal(100, argon.MaxPowerMilliWatts);
                // The current DAC's MaxPosition of 500 caps the current at 500 * 10000 / 1000 =
                // 5000 mA, below the scale's 10000 mA; power's MaxPosition of 1000 keeps the full
                // 100 mW.
                Assert.Equal(5000, argon.MaxCurrentMilliAmpere);
                Assert.Equal(30, argon.NominalPowerMilliWatts);
            }
        }

        [Fact]
        public void ArgonRemoteSwitchGoesOffStandbyAndOn()
        {
            // The state relay uses 0 for off, 1 for standby and 2 for on, as the assertions below
            // show.
            ArgonNode.SetPosition("ArgonState", 1);
            ArgonNode.SetPosition("ArgonNominal", 300);
            // Power is preset to 100 AD units (10 mW) so that the 30 mW read after switching on is
            // seen to come from the nominal DAC.
            ArgonNode.SetPosition("ArgonPower", 100);
            MTBRTCtrlLaserArgon argon;
            using (MTBCtrlRoot root = TestSystem.Start(Argon))
            {
                // Booting leaves the laser in standby.
                Assert.Equal(1, ArgonNode.GetPosition("ArgonState"));
                argon = (MTBRTCtrlLaserArgon)root.GetComponentFullConfig("Argon");
                var module = (MTBRTCtrlLaserModuleLSM880)root.GetComponentFullConfig("LaserModule");

                Assert.True(module.SetLaserOnOff(argon, null, MTBOnOff.On, MTBCmdSetModes.Default, -1));
                Assert.Equal(2, ArgonNode.GetPosition("ArgonState"));
                Assert.Equal(MTBOnOff.On, argon.GetOnOff());
                Assert.Equal(30, argon.GetPowerMilliWatts());

                Assert.True(module.SetLaserOnOff(argon, null, MTBOnOff.Off, MTBCmdSetModes.Default, -1));
                Assert.Equal(0, ArgonNode.GetPosition("ArgonState"));
                Assert.Equal(MTBOnOff.Off, argon.GetOnOff());
                var remote = (MTBRTCtrlLaserArgonRemoteOnOffSwitch)argon.OnOffSwitch;
                // After the laser is already off, ShutDown leaves the relay at 0.
                remote.ShutDown();
                Assert.Equal(0, ArgonNode.GetPosition("ArgonState"));
                // Switches on again directly through the remote switch, so that disposing the root
                // has an on laser to drop to standby.
                remote.SetOnOff(MTBOnOff.On);
            }
            // Shutting the module down drops the laser from on to standby.
            Assert.Equal(1, ArgonNode.GetPosition("ArgonState"));
        }

        [Fact]
        public void ArgonFilterAndStateRelaisMoveAndReportTheirPositions()
        {
            using (MTBCtrlRoot root = TestSystem.Start(Argon))
            {
                var filter = (MTBCtrlChanger)root.GetComponentFullConfig("ArgonFilter");
                Assert.True(filter.SetPosition(3, MTBCmdSetModes.Default));
                Assert.Equal(3, ArgonNode.GetPosition("ArgonFilter"));
                Assert.Equal(3, filter.GetPosition());

                var relais = (MTBCtrlChanger)root.GetComponentFullConfig("ArgonState");
                // Changer positions are one above the relay's node values: position 1 writes 0 and
                // node value 2 reads back as position 3.
                Assert.True(relais.SetPosition(1, MTBCmdSetModes.Default));
                Assert.Equal(0, ArgonNode.GetPosition("ArgonState"));
                ArgonNode.SetPosition("ArgonState", 2);
                Assert.Equal(3, relais.GetPosition());
                // Position 4 would be node value 3, which the relay does not accept, so both
                // setting it and reading node value 3 throw.
                Assert.Throws<ArgumentOutOfRangeException>(() => relais.SetPosition(4, MTBCmdSetModes.Default));
                ArgonNode.SetPosition("ArgonState", 3);
                Assert.Throws<ArgumentOutOfRangeException>(() => relais.GetPosition());
                // Leaves the relay at off before the root is disposed.
                ArgonNode.SetPosition("ArgonState", 0);
            }
        }

        [Fact]
        public void HeNeSetsOperationModeAndPowerSwitchThroughItsRtSwitches()
        {
            using (MTBCtrlRoot root = TestSystem.Start(string.Format(HeNe, "HeNePower")))
            {
                var laser = (IMTBRTLaserHeNeLmV)root.GetComponentFullConfig("HeNe633");
                Assert.True(laser.SetOperationMode(MTBRTLaserHeNeLmVOperationMode.PulsedMode50MHz));
                // Switch values are in the order HeNe20, HeNe50, HeNe80; a pulsed mode sets only
                // its own switch, and continuous wave sets all three.
                Assert.Equal(new[] { 0.0, 1.0, 0.0 }, Switches());
                Assert.Equal(MTBRTLaserHeNeLmVOperationMode.PulsedMode50MHz, laser.GetOperationMode());
                Assert.True(laser.SetOperationMode(MTBRTLaserHeNeLmVOperationMode.ContinuousWave));
                Assert.Equal(new[] { 1.0, 1.0, 1.0 }, Switches());
                Assert.Equal(MTBRTLaserHeNeLmVOperationMode.ContinuousWave, laser.GetOperationMode());
                laser.SetOperationMode(MTBRTLaserHeNeLmVOperationMode.PulsedMode80MHz);
                Assert.Equal(MTBRTLaserHeNeLmVOperationMode.PulsedMode80MHz, laser.GetOperationMode());
                // Setting HeNe20 while 80 MHz is active gives a switch combination that matches no
                // mode, so the mode reads None, and None cannot be set.
                RtIoPort.Find("HeNe20").Value = 1;
                Assert.Equal(MTBRTLaserHeNeLmVOperationMode.None, laser.GetOperationMode());
                Assert.Throws<ArgumentOutOfRangeException>(() => laser.SetOperationMode(MTBRTLaserHeNeLmVOperationMode.None));

                Assert.True(laser.SetPowerSwitch(true));
                Assert.Equal(1.0, RtIoPort.Find("HeNePower").Value);
                Assert.True(laser.GetPowerSwitch());
                // The expected attenuation reported once the power switch is on.
                Assert.Equal(4, laser.GetPowerSwitchAttenuation());
            }
        }

        [Fact]
        public void HeNeWithoutItsRtSwitchMarksTheConfigurationChanged()
        {
            // Load, unlike Start, leaves initialization to the test, so the failed Initialize can
            // be checked.
            using (MTBCtrlRoot root = TestSystem.Load(string.Format(HeNe, "NoSuchSwitch")))
            {
                Assert.False(root.Initialize());
                var laser = (MTBRTCtrlLaserHeNeLmV)root.GetComponentFullConfig("HeNe633");
                Assert.True(laser.ConfigurationHasChanged);
                // With the power switch missing, the component reports its configuration as
                // changed and refuses mode changes.
                Assert.False(laser.SetOperationMode(MTBRTLaserHeNeLmVOperationMode.PulsedMode20MHz));
                Assert.Equal(MTBRTLaserHeNeLmVOperationMode.None, laser.GetOperationMode());
            }
        }

        /// <summary>
        /// Reads the three pulse-mode switches in the order the mode assertions compare them.
        /// </summary>
        private static double[] Switches()
        {
            return new[] { RtIoPort.Find("HeNe20").Value, RtIoPort.Find("HeNe50").Value, RtIoPort.Find("HeNe80").Value };
        }
    }
}
