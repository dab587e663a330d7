/*
 * Checks the NLO laser device and the communication wrappers built on it against
 * StringDeviceStandIn, which answers queries and records each string it receives. Laser builds the
 * device description, and Device fetches the device back by its ID. TestSystem.Load only loads the
 * configuration, while TestSystem.Start also starts it, and this decides whether the device is
 * connected. The tests cover terminators, timeouts, the gap between commands, offline mode and a
 * device nested in a laser module.
 */
namespace ZENLELIO.MTB.Tests
{
    using System.Diagnostics;
    using Xunit;
    using ZENLELIO.MTB.MicControl;
    using ZENLELIO.MTB.StandIns;

    /// <summary>
    /// The string transport to a laser controller and the NLO laser device.
    /// </summary>
    public class NloDeviceTests
    {
        /// <summary>
        /// The attributes must begin with a space, since they are appended directly after the ID
        /// attribute.
        /// </summary>
        private static string Laser(string attributes, string elements)
        {
            return "<Device Class='MTBRTCtrlDeviceLaserNLO' ID='LaserNLO'" + attributes + ">" +
                   "<StandIn>StringDeviceStandIn</StandIn>" + elements + "</Device>";
        }

        private static MTBRTCtrlDeviceLaserNLO Device(MTBCtrlRoot root)
        {
            return (MTBRTCtrlDeviceLaserNLO)root.GetDeviceFullConfig("LaserNLO");
        }

        [Fact]
        public void SendsAndReadsWithTerminationCharAndTimeout()
        {
            // TerminationChar is given in hex, and the received strings below show it appended
            // after each command.
            using (MTBCtrlRoot root = TestSystem.Load(Laser(" TerminationChar='3B'", "<Timeout>300</Timeout>")))
            {
                MTBRTCtrlDeviceLaserNLO device = Device(root);
                StringDeviceStandIn laser = StringDeviceStandIn.Get("LaserNLO");
                string answer;

                // The port is open, but the device is neither readable nor writable yet.
                device.Init();
                Assert.True(device.IsConnected);
                Assert.False(device.Send("VW=900"));
                Assert.False(device.SendRead("?VW", out answer));
                Assert.Empty(laser.Received);

                Assert.True(device.InitFromHardware());
                Assert.True(device.Send("VW=900"));
                Assert.True(device.SendRead("?VW", out answer));
                Assert.Equal("900", answer);
                Assert.Equal(new[] { "VW=900;", "?VW;" }, laser.Received);

                Stopwatch watch = Stopwatch.StartNew();
                Assert.False(device.SendRead("?XX", out answer));
                Assert.True(watch.ElapsedMilliseconds >= 250);
            }
        }

        [Fact]
        public void ChameleonCommunicationTerminatesWithCRAndFailsOnErrors()
        {
            using (MTBCtrlRoot root = TestSystem.Start(Laser(string.Empty, string.Empty)))
            {
                StringDeviceStandIn laser = StringDeviceStandIn.Get("LaserNLO");
                ChameleonCommunication communication = new ChameleonCommunication(Device(root));
                string answer;

                Assert.True(communication.SendCommand("VW=900"));
                Assert.True(communication.SendCommandAndWaitForAnswer("?VW", out answer));
                Assert.Equal("900", answer);
                // ChameleonCommunication appends a carriage return to each command.
                Assert.Equal(new[] { "VW=900\r", "?VW\r" }, laser.Received);

                laser["F"] = "Error 12";
                Assert.False(communication.SendCommandAndWaitForAnswer("?F", out answer));
            }

            using (MTBCtrlRoot root = TestSystem.Load(Laser(string.Empty, string.Empty)))
            {
                // Not connected before the start.
                Assert.False(new ChameleonCommunication(Device(root)).SendCommand("VW=900"));
            }

            using (MTBCtrlRoot root = TestSystem.Start(Laser(string.Empty, "<OfflineMode>true</OfflineMode>")))
            {
                Assert.False(new ChameleonCommunication(Device(root)).SendCommand("VW=900"));
                Assert.Empty(StringDeviceStandIn.Get("LaserNLO").Received);
            }
        }

        [Fact]
        public void SpectraCommunicationKeepsAGapBetweenCommands()
        {
            using (MTBCtrlRoot root = TestSystem.Start(Laser(string.Empty, string.Empty)))
            {
                StringDeviceStandIn laser = StringDeviceStandIn.Get("LaserNLO");
                SpectraCommunication communication = new SpectraCommunication(Device(root));
                string answer;

                Stopwatch watch = Stopwatch.StartNew();
                Assert.True(communication.SendCommand("WAV=800"));
                Assert.True(communication.SendCommandAndWaitForAnswer("?WAV", out answer));
                // The two calls together take at least 50 ms, the gap SpectraCommunication keeps
                // between commands; the received strings show no terminator added.
                Assert.True(watch.ElapsedMilliseconds >= 50);
                Assert.Equal("800", answer);
                Assert.Equal(new[] { "WAV=800", "?WAV" }, laser.Received);
            }
        }

        [Fact]
        public void OfflineDeviceIsNotControllableAndChangesTheConfiguration()
        {
            string online = Laser(string.Empty, string.Empty);
            string offline = Laser(string.Empty, "<OfflineMode>true</OfflineMode>");
            // The two descriptions differ only in OfflineMode: the offline device is not
            // controllable and the difference marks the configuration changed, while identical
            // descriptions do not.
            using (MTBCtrlRoot root = TestSystem.Load(offline, online))
            {
                Assert.False(Device(root).IsControllableDevice);
                Assert.True(Device(root).ConfigurationHasChanged);
            }
            using (MTBCtrlRoot root = TestSystem.Load(online, online))
            {
                Assert.True(Device(root).IsControllableDevice);
                Assert.False(Device(root).ConfigurationHasChanged);
            }
        }

        [Fact]
        public void LaserModuleContainerTakesTheLaserDeviceAndTheLaserInterface()
        {
            // The module nests a CAN device, the LVDS laser interface and the NLO laser, and
            // nested devices are addressed by dotted paths such as LaserModuleNLO.LaserNLO.
            string system = "<Device Class='MTBRTCtrlDeviceLaserModuleNLO' ID='LaserModuleNLO'>" +
                            "<Device Class='MTBCtrlCan29Device' ID='Can'/>" +
                            "<Device Class='MTBRTCtrlDeviceLVDSLaserModuleNLO' ID='LaserInterface'/>" +
                            Laser(string.Empty, string.Empty) + "</Device>";
            using (MTBCtrlRoot root = TestSystem.Load(system))
            {
                Assert.True(root.Initialize());
                MTBCtrlDevice module = (MTBCtrlDevice)root.GetDeviceFullConfig("LaserModuleNLO");
                Assert.False(module.ConfigurationHasChanged);
                Assert.Equal("LaserInterfaceNLO", ((MTBCtrlDevice)root.GetDeviceFullConfig("LaserModuleNLO.LaserInterface")).GetApplicationName());
                MTBRTCtrlDeviceLaserNLO laser = (MTBRTCtrlDeviceLaserNLO)root.GetDeviceFullConfig("LaserModuleNLO.LaserNLO");
                Assert.True(laser.IsConnected);
                Assert.True(laser.Send("VW=900"));
                Assert.Equal("900", StringDeviceStandIn.Get("LaserModuleNLO.LaserNLO")["VW"]);
            }
        }
    }
}
