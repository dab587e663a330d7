/*
 * Tests LSM880 system devices and LVDS port devices loaded through TestSystem. System identity and
 * firmware strings come from CAN29 node state prepared through Can29Node, and ports can be
 * addressed by port key or by real-time object ID. Node state is set before the root is built,
 * because initialization reads it. Each root is disposed by its using block before the next case.
 * Load plus an explicit Initialize is used where the test needs Initialize's return value, since
 * Start ignores it.
 */
namespace ZENLELIO.MTB.Tests
{
    using System.Collections.Generic;
    using Xunit;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControl;
    using ZENLELIO.MTB.MicControlKernelCan29;
    using ZENLELIO.MTB.MTBRT.Kernel;

    public class SystemDeviceTests
    {
        /// <summary>
        /// System device template with {0} as the configured Name; its safety-control child's ID
        /// matches the node key LSM880.DeviceSafetyControl710 passed to Can29Node.Get.
        /// </summary>
        private const string Lsm880 =
            "<Device Class='MTBRTCtrlDeviceLSM880' ID='LSM880' Name='{0}'>" +
            "  <Device Class='MTBCtrlCan29Device' ID='DeviceSafetyControl710'/>" +
            "</Device>";

        /// <summary>
        /// Port device template with {0} as the device class and {1} as its Name; SVB_Mapping ties
        /// each port key to an RtObjects ID, and the DAC and ADC attributes supply the ranges
        /// GetValueRange reports.
        /// </summary>
        private const string Ports =
            "<Device Class='{0}' ID='Ports' Name='{1}'>" +
            "  <SVB_Mapping>" +
            "    <Map><PortKey>Trigger1</PortKey><RtId>RtTrigger</RtId></Map>" +
            "    <Map><PortKey>Shutter</PortKey><RtId>RtSwitch</RtId></Map>" +
            "    <Map><PortKey>Voltage</PortKey><RtId>RtDac</RtId></Map>" +
            "    <Map><PortKey>Monitor</PortKey><RtId>RtAdc</RtId></Map>" +
            "  </SVB_Mapping>" +
            "  <RtObjects>" +
            "    <RtIoTrigger ID='RtTrigger'/><RtIoSwitch ID='RtSwitch'/>" +
            "    <RtIoDac ID='RtDac' MinValue='-10' MaxValue='10'/><RtIoAdc ID='RtAdc' MinValue='0' MaxValue='5'/>" +
            "  </RtObjects>" +
            "</Device>";

        [Fact]
        public void IdentifiesTheSystemFromTheSafetyControlNode()
        {
            // The descriptor is written before Start, and its serial number is expected back as
            // the system serial number and in the GeneralInfo XML.
            Can29Node.Get("LSM880.DeviceSafetyControl710").WriteDescriptor(true, 1, 129, "2811000123");
            using (MTBCtrlRoot root = TestSystem.Start(string.Format(Lsm880, "LSM980 Confocal")))
            {
                var system = (MTBRTCtrlDeviceLSM880)root.GetDeviceFullConfig("LSM880");
                Assert.Equal("2811000123", system.SystemSerialNumber);
                Assert.Equal("LSM 980", system.SystemName);
                Assert.Equal("<GeneralInfo InstrumentSerialNumber='2811000123' InstrumentName='LSM 980'/>",
                             system.GetGeneralInfoXML());
            }
            // With the descriptor present, Name "LSM980 Confocal" yields SystemName "LSM 980",
            // while this configuration with Name "LSM880" yields "LSM 880".
            using (MTBCtrlRoot root = TestSystem.Start(string.Format(Lsm880, "LSM880")))
            {
                Assert.Equal("LSM 880", ((IMTBRTSystemIdentification)root.GetDevice(0)).SystemName);
            }
        }

        [Fact]
        public void FirmwareComesFromTheCan29NodeElseFromTheDevice()
        {
            // Each field is expected back unchanged from the device getters in the order listed;
            // GetCPUType(false) returns the CPU type and GetCPUType(true) the sub-bus CPU type.
            Can29Node node = Can29Node.Get("LSM880.DeviceSafetyControl710");
            node.ApplicationName = "SafetyControl";
            node.ApplicationVersion = "2.1";
            node.ApplicationDate = "2019-03-01";
            node.BIOSName = "Boot";
            node.BIOSVersion = "1.4";
            node.BIOSDate = "2015-07-12";
            node.CPUType = "MC68334";
            node.SubBusCPUType = "MC68008";
            node.SerialNumber = "4711";
            using (MTBCtrlRoot root = TestSystem.Load(string.Format(Lsm880, "LSM880")))
            {
                Assert.True(root.Initialize());
                var device = (MTBRTCtrlDeviceLSM880)root.GetDevice(0);
                Assert.Equal(new[] { "SafetyControl", "2.1", "2019-03-01", "Boot", "1.4", "2015-07-12", "MC68334", "MC68008", "4711" },
                             new[] { device.GetApplicationName(), device.GetApplicationVersion(), device.GetApplicationDate(),
                                     device.GetBIOSName(), device.GetBIOSVersion(), device.GetBIOSDate(),
                                     device.GetCPUType(false), device.GetCPUType(true), device.GetSerialNumber() });
                // Accessibility is a bit mask, and a successful Initialize leaves the Operational
                // bit set.
                Assert.True((device.Accessibility & MTBAccessibility.Operational) != 0);
            }
            // Without the safety-control child, Initialize returns false, the configuration counts
            // as changed, and the device reports its own application name, an empty serial number
            // and a null system serial number.
            using (MTBCtrlRoot root = TestSystem.Load("<Device Class='MTBRTCtrlDeviceLSM880' ID='LSM880'/>"))
            {
                Assert.False(root.Initialize());
                var device = (MTBRTCtrlDeviceLSM880)root.GetDevice(0);
                Assert.True(device.ConfigurationHasChanged);
                Assert.Equal("VM800", device.GetApplicationName());
                Assert.Equal(string.Empty, device.GetSerialNumber());
                Assert.Null(device.SystemSerialNumber);
            }
        }

        [Theory]
        [InlineData("MTBRTCtrlDeviceLvdsVm800")]
        [InlineData("MTBRTCtrlDeviceLvdsGrabber4Ch")]
        [InlineData("MTBRTCtrlDeviceLvdsGrabber36Ch")]
        public void PortDeviceSetsAndReadsItsPorts(string className)
        {
            using (MTBCtrlRoot root = TestSystem.Start(string.Format(Ports, className, "Ports")))
            {
                var ports = (IMTBRTPortDevice)root.GetDevice(0);
                Assert.Equal("LSM800 Module", ((MTBCtrlDevice)ports).GetApplicationName());

                // A true trigger is stored as 1.0 in the RtIoPort and reads back as true through
                // the port key Trigger1.
                Assert.True(ports.SetPortValue("RtTrigger", true));
                Assert.Equal(1.0, RtIoPort.Find("RtTrigger").Value);
                Assert.Equal(true, ports.GetPortValue("Trigger1"));
                Assert.True(ports.SetPortValue("Shutter", false));
                Assert.Equal(false, ports.GetPortValue("RtSwitch"));
                Assert.True(ports.SetPortValue("Voltage", 3.5));
                Assert.Equal(3.5, RtIoPort.Find("RtDac").Value);
                RtIoPort.Find("RtAdc").Value = 2.25;
                Assert.Equal(2.25, ports.GetPortValue("Monitor"));
                // Monitor maps to the ADC: it reads the RtIoPort value, but writing it returns
                // false.
                Assert.False(ports.SetPortValue("Monitor", 1.0));

                object min, max;
                Assert.True(ports.GetValueRange("RtDac", out min, out max));
                Assert.Equal(new object[] { -10.0, 10.0 }, new[] { min, max });
                Assert.True(ports.GetValueRange("RtAdc", out min, out max));
                Assert.Equal(5.0, max);
                Assert.False(ports.GetValueRange("RtSwitch", out min, out max));

                Assert.True(ports.SetThrowEventsDuringTriggeredExperiments("Monitor", true));
                Assert.True(ports.GetThrowEventsDuringTriggeredExperiments("RtAdc"));
                Assert.False(ports.GetThrowEventsDuringTriggeredExperiments("Trigger1"));
                // The frequency is set through Shutter and is expected back as High when read
                // through Voltage.
                Assert.True(ports.SetPollingFrequency("Shutter", MTBRTPortPollingFrequency.High));
                Assert.Equal(MTBRTPortPollingFrequency.High, ports.GetPollingFrequency("Voltage"));

                // An unknown name makes GetPortValue throw, but GetValueRange only returns false.
                Assert.Throws<KeyNotFoundException>(() => ports.GetPortValue("NoSuchPort"));
                Assert.False(ports.GetValueRange("NoSuchPort", out min, out max));
            }
        }

        [Fact]
        public void ChangedPortDeviceRegistersNoPorts()
        {
            // The second document is the previous configuration, and its Name differs, so
            // Initialize returns false and the device reports "LSM800".
            using (MTBCtrlRoot root = TestSystem.Load(string.Format(Ports, "MTBRTCtrlDeviceLvdsVm800", "Ports"),
                                                      string.Format(Ports, "MTBRTCtrlDeviceLvdsVm800", "Old")))
            {
                Assert.False(root.Initialize());
                var device = (IMTBRTPortDevice)root.GetDevice(0);
                Assert.Equal("LSM800", ((MTBCtrlDevice)device).GetApplicationName());
                // The changed device registers no ports: setting an event flag fails and the
                // wrapper manager has no object for RtDac.
                Assert.False(device.SetThrowEventsDuringTriggeredExperiments("Trigger1", true));
                Assert.Null(MTBRTCtrlRTWrapperManager.Instance.GetRtIoObject("RtDac"));
            }
        }
    }
}
