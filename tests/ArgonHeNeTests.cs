namespace ZENLELIO.MTB.Tests
{
    using System;
    using Xunit;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControl;
    using ZENLELIO.MTB.MTBRT.Kernel;

    public class ArgonHeNeTests
    {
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

        [Fact]
        public void HeNeSetsOperationModeAndPowerSwitchThroughItsRtSwitches()
        {
            using (MTBCtrlRoot root = TestSystem.Start(string.Format(HeNe, "HeNePower")))
            {
                var laser = (IMTBRTLaserHeNeLmV)root.GetComponentFullConfig("HeNe633");
                Assert.True(laser.SetOperationMode(MTBRTLaserHeNeLmVOperationMode.PulsedMode50MHz));
                Assert.Equal(new[] { 0.0, 1.0, 0.0 }, Switches());
                Assert.Equal(MTBRTLaserHeNeLmVOperationMode.PulsedMode50MHz, laser.GetOperationMode());
                Assert.True(laser.SetOperationMode(MTBRTLaserHeNeLmVOperationMode.ContinuousWave));
                Assert.Equal(new[] { 1.0, 1.0, 1.0 }, Switches());
                Assert.Equal(MTBRTLaserHeNeLmVOperationMode.ContinuousWave, laser.GetOperationMode());
                laser.SetOperationMode(MTBRTLaserHeNeLmVOperationMode.PulsedMode80MHz);
                Assert.Equal(MTBRTLaserHeNeLmVOperationMode.PulsedMode80MHz, laser.GetOperationMode());
                RtIoPort.Find("HeNe20").Value = 1;
                Assert.Equal(MTBRTLaserHeNeLmVOperationMode.None, laser.GetOperationMode());
                Assert.Throws<ArgumentOutOfRangeException>(() => laser.SetOperationMode(MTBRTLaserHeNeLmVOperationMode.None));

                Assert.True(laser.SetPowerSwitch(true));
                Assert.Equal(1.0, RtIoPort.Find("HeNePower").Value);
                Assert.True(laser.GetPowerSwitch());
                Assert.Equal(4, laser.GetPowerSwitchAttenuation());
            }
        }

        [Fact]
        public void HeNeWithoutItsRtSwitchMarksTheConfigurationChanged()
        {
            using (MTBCtrlRoot root = TestSystem.Load(string.Format(HeNe, "NoSuchSwitch")))
            {
                Assert.False(root.Initialize());
                var laser = (MTBRTCtrlLaserHeNeLmV)root.GetComponentFullConfig("HeNe633");
                Assert.True(laser.ConfigurationHasChanged);
                Assert.False(laser.SetOperationMode(MTBRTLaserHeNeLmVOperationMode.PulsedMode20MHz));
                Assert.Equal(MTBRTLaserHeNeLmVOperationMode.None, laser.GetOperationMode());
            }
        }

        private static double[] Switches()
        {
            return new[] { RtIoPort.Find("HeNe20").Value, RtIoPort.Find("HeNe50").Value, RtIoPort.Find("HeNe80").Value };
        }
    }
}
