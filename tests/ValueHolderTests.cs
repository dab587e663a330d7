/*
 * Tests the value-holder property classes, which clamp a requested value to Min and Max, compare
 * readings against Tolerance and decide when the hardware must move again, and also tests the
 * culture-independent parse helpers. The three nested subclasses only fix the tolerance and a
 * range of 0 to 1000, so the base behaviour can be driven directly. Each test sets RequestedValue,
 * calls Start, feeds CurrentValue readings and checks the flags. Timed restore cases poll with
 * ChameleonSystem.WaitFor and repeat the reading each round.
 */
namespace ZENLELIO.MTB.Tests
{
    using System;
    using System.Globalization;
    using System.Threading;
    using Xunit;
    using ZENLELIO.MTB.MicControl;

    public class ValueHolderTests
    {
        private class Polled : HardwarePropertyWithPolling
        {
            public Polled(int tolerance)
            {
                Tolerance = tolerance;
                Min = 0;
                Max = 1000;
            }
        }

        private class AutoChanging : HardwarePropertyWithAutoChange
        {
            public AutoChanging()
            {
                Tolerance = 2;
                Min = 0;
                Max = 1000;
            }
        }

        private class ForceKept : HardwarePropertyForceKeepValue
        {
            public ForceKept()
            {
                Tolerance = 2;
                Min = 0;
                Max = 1000;
            }
        }

        [Fact]
        public void RangeMustBeSetBeforeValuesAreClamped()
        {
            var property = new HardwarePropertyWithoutReadout();
            // Clamping with no range set throws InvalidOperationException; with Min above Max the
            // range is invalid and IsValid throws ArgumentException instead.
            Assert.Throws<InvalidOperationException>(() => property.MakeValid(5));
            property.Min = 10;
            property.Max = 0;
            Assert.False(property.HasValidRange);
            Assert.Throws<ArgumentException>(() => property.IsValid(5));
            property.Max = 100;
            // With Min 10 and Max 100, -5 clamps to 10 and 130 clamps to 100.
            Assert.Equal(10, property.MakeValid(-5));
            Assert.Equal(100, property.MakeValid(130));
            property.InvalidateRange();
            Assert.False(property.HasValidRange);
        }

        [Fact]
        public void PolledRequestIsClampedAndSettlesWithinTolerance()
        {
            var property = new Polled(2);
            Assert.True(property.IsSettled);
            // 1200 is beyond Max 1000, so Start turns the request into the target 1000.
            property.RequestedValue = 1200;
            Assert.True(property.MustMove);
            Assert.False(property.IsSettled);
            property.Start();
            Assert.False(property.MustMove);
            Assert.True(property.IsMoving);
            Assert.Equal(1000, property.Value);

            // With tolerance 2, the reading 997 is 3 away from 1000 and stays busy, while 998 is
            // exactly 2 away and counts as arrived.
            property.CurrentValue = 997;
            Assert.True(property.IsBusy);
            property.CurrentValue = 998;
            Assert.False(property.IsBusy);
            // IsChanged and IsSettled each return true once after arrival and false on the next
            // read.
            Assert.True(property.IsChanged);
            Assert.False(property.IsChanged);
            Assert.True(property.IsSettled);
            Assert.False(property.IsSettled);
            Assert.Equal(998, property.Value);

            // Requesting the value already held leaves nothing to move and no pending request, so
            // reading RequestedValue throws.
            property.RequestedValue = 998;
            Assert.False(property.MustMove);
            Assert.Throws<InvalidOperationException>(() => property.RequestedValue);
        }

        [Fact]
        public void AutoChangeRestoresAfterTheExpectedValueAndAfterDrift()
        {
            var property = new AutoChanging();
            property.RequestedValue = 500;
            property.Start();
            property.CurrentValue = 500;
            Assert.False(property.IsMoving);

            // An expected value marks the move as the property's own; once 700 is reached, the
            // earlier target 500 is requested again.
            property.ExpectedValue = 700;
            Assert.True(property.IsMoving);
            property.CurrentValue = 700;
            Assert.True(property.MustMove);
            Assert.Equal(500, property.RequestedValue);

            // With a recover time set, drift to 520 (beyond tolerance 2) does not request a move
            // at once; WaitFor keeps feeding 520 until the restore request for 500 appears.
            property.TimeForAutoRecover = 2.0;
            property.Start();
            property.CurrentValue = 500;
            property.CurrentValue = 520;
            property.CurrentValue = 520;
            Assert.False(property.MustMove);
            Assert.True(ChameleonSystem.WaitFor(() => { property.CurrentValue = 520; return property.MustMove; }, 20000));
            Assert.Equal(500, property.RequestedValue);

            // Readings on the way to a new target are travel, not drift: the target stays
            // remembered and is restored after drift once it was reached.
            var moving = new AutoChanging();
            moving.RequestedValue = 500;
            moving.Start();
            moving.CurrentValue = 100;
            Thread.Sleep(20);
            moving.CurrentValue = 200;
            Assert.False(moving.MustMove);
            moving.CurrentValue = 500;
            moving.CurrentValue = 520;
            Assert.True(ChameleonSystem.WaitFor(() => { moving.CurrentValue = 520; return moving.MustMove; }, 20000));
            Assert.Equal(500, moving.RequestedValue);
        }

        [Fact]
        public void ForceKeepRestoresOnlyAfterTheIdleTime()
        {
            // The held value 300 is requested again only after readings of 250 have lasted the
            // idle time, not on the first reading.
            var property = new ForceKept();
            property.TimeToIdle = 2.0;
            property.RequestedValue = 300;
            property.Start();
            property.CurrentValue = 250;
            Assert.False(property.MustMove);
            Assert.True(ChameleonSystem.WaitFor(() => { property.CurrentValue = 250; return property.MustMove; }, 20000));
            Assert.Equal(300, property.RequestedValue);
        }

        [Fact]
        public void WithoutReadoutIsBusyUntilIdle()
        {
            var property = new HardwarePropertyWithoutReadout();
            property.Min = 0;
            property.Max = 100;
            property.RequestedValue = 40;
            // Without a readout, Value follows the request at once and Start copies it to
            // CurrentValue; the property stays busy until SetIdle.
            Assert.Equal(40, property.Value);
            property.Start();
            Assert.Equal(40, property.CurrentValue);
            Assert.True(property.IsBusy);
            Assert.False(property.IsSettled);
            property.SetIdle();
            Assert.False(property.IsBusy);
            Assert.True(property.IsSettled);
        }

        [Fact]
        public void ParseHelperIgnoresTheMachineCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // de-DE uses a comma as the decimal separator, so these results show that parsing
                // ignores the thread culture: group separators are rejected, and hex needs a 0x
                // prefix with no sign after it.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal(1234.5, MTBParseHelper.ParseDouble("1234.5"));
                Assert.Equal(-1.5e3, MTBParseHelper.ParseDouble("-1.5e3"));
                Assert.Throws<FormatException>(() => MTBParseHelper.ParseDouble("1,234.5"));
                Assert.Equal(31, MTBParseHelper.ParseInt("0x1F"));
                Assert.Equal(-42L, MTBParseHelper.ParseLong("-42"));
                Assert.Throws<FormatException>(() => MTBParseHelper.ParseLong("0x-1"));
            }
            finally
            {
                // The culture is restored in finally so that it does not leak into other tests on
                // this thread.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
