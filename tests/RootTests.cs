/*
 * Checks MTBCtrlRoot on a small configuration: a device LSM880 holding a scanner component and a
 * nested device Safety. The tests cover startup and lookup by dotted path, comparison with a
 * previous configuration, rejection of bad device entries, and client locking. Device paths and
 * component unique names both join parent and child IDs with a dot.
 */
namespace ZENLELIO.MTB.Tests
{
    using Xunit;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControl;

    public class RootTests
    {
        private const string System =
            "<Device Class='MTBCtrlDevice' ID='LSM880'>" +
            "  <Component Class='MTBRTCtrlLSM880ImagingDevice' ID='Scanner' Name='Scanner 1'/>" +
            "  <Device Class='MTBCtrlDevice' ID='Safety'/>" +
            "</Device>";

        [Fact]
        public void StartsDevicesAndComponentsFromTheConfiguration()
        {
            using (MTBCtrlRoot root = TestSystem.Load(System))
            {
                Assert.True(root.Initialize());
                // Two devices, because the nested Safety counts along with LSM880.
                Assert.Equal(2, root.GetDeviceCount());
                MTBCtrlDevice safety = (MTBCtrlDevice)root.GetDeviceFullConfig("LSM880.Safety");
                Assert.Equal("Safety", safety.ID);

                var scanner = (MTBCtrlComponent)root.GetComponentFullConfig("Scanner");
                Assert.IsType<MTBRTCtrlLSM880ImagingDevice>(scanner);
                Assert.Equal("Scanner 1", scanner.Name);
                Assert.Equal("LSM880.Scanner", scanner.UniqueName);
                Assert.Same(root, scanner.Device.Root);
                Assert.True((scanner.Accessibility & MTBAccessibility.Writable) != 0);

                // The scanner is marked busy and then removed. GetComponent no longer returns it,
                // but GetComponentFullConfig still yields the same instance.
                scanner.Device.UpdateComponentIsBusy("Scanner", BusyState.ToBeBusy);
                Assert.True(scanner.IsBusy);
                scanner.Device.RemoveComponent("Scanner");
                Assert.Null(scanner.Device.GetComponent("Scanner"));
                Assert.Same(scanner, scanner.Device.GetComponentFullConfig("Scanner"));
            }
        }

        [Fact]
        public void ComparesWithThePreviousConfiguration()
        {
            // The previous configuration differs only in the scanner's Name, so only the scanner
            // reports a change and its device does not.
            string previous = System.Replace("Scanner 1", "Scanner 0");
            using (MTBCtrlRoot root = TestSystem.Load(System, previous))
            {
                Assert.True(((MTBCtrlComponent)root.GetComponentFullConfig("Scanner")).ConfigurationHasChanged);
                Assert.False(((MTBCtrlDevice)root.GetDevice(0)).ConfigurationHasChanged);
            }
        }

        [Fact]
        public void RefusesAnUnknownClassOrAMissingID()
        {
            // Both an unknown Class and a missing ID make loading throw MTBException.
            Assert.Throws<MTBException>(() => TestSystem.Load("<Device Class='NoSuchDevice' ID='X'/>"));
            Assert.Throws<MTBException>(() => TestSystem.Load("<Device Class='MTBCtrlDevice'/>"));
        }

        [Fact]
        public void LockBelongsToOneClient()
        {
            // Start is used here with no separate Initialize call, unlike the Load calls above.
            using (MTBCtrlRoot root = TestSystem.Start(System))
            {
                var scanner = (MTBCtrlComponent)root.GetComponentFullConfig("Scanner");
                // The first client to lock owns the lock. A second client's Lock fails and sees
                // the component locked, and only the owner's Unlock frees it.
                Assert.True(scanner.Lock("A"));
                Assert.False(scanner.Lock("B"));
                Assert.True(scanner.IsLockedForOtherClient("B"));
                Assert.False(scanner.IsLockedForOtherClient("A"));
                Assert.True(scanner.Unlock("A"));
                Assert.False(scanner.IsLocked);
            }
        }
    }
}
