/*
 * Checks PinPolicy's stored value. The value is a text "pcp=<period>;pcd=<yyyy-MM-dd>" with every
 * byte XORed with one constant, which Decode reverses. An out-of-range period resets both fields
 * to fixed defaults, and HandlePinChange moves the change date to today.
 */
using System;
using System.Globalization;
using System.Linq;
using Net.Sf;
using Xunit;

namespace Security.Tests
{
    public class PinPolicyTests
    {
        private static string Decode(PinPolicy p)
        {
            return new string(p.Value.Value.Select(b => (char)(b ^ 0xB9)).ToArray());
        }

        [Fact]
        public void ValueIsXorEncodedText()
        {
            var culture = CultureInfo.CurrentCulture;
            // Thai culture defaults to the Buddhist calendar, so a culture-dependent format would
            // write another year; the expected text shows the date is formatted invariantly.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            try
            {
                var p = new PinPolicy(90, new DateTime(2020, 5, 7, 13, 45, 0));
                Assert.Equal("pcp=90;pcd=2020-05-07", Decode(p));
                // The time of day is dropped from the change date.
                Assert.Equal(new DateTime(2020, 5, 7), p.PinChangedDate);
            }
            finally
            {
                // Restoring in finally keeps the culture change away from tests that run later.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(PinPolicy.MaxPinChangePeriod + 1)]
        public void OutOfRangeFallsBackToDefaults(int period)
        {
            var p = new PinPolicy(period, DateTime.Now.AddDays(2));
            Assert.Equal("pcp=30;pcd=2015-01-01", Decode(p));
        }

        [Fact]
        public void HandlePinChangeSetsToday()
        {
            var p = new PinPolicy(PinPolicy.MaxPinChangePeriod, new DateTime(2020, 1, 1));
            p.HandlePinChange();
            Assert.Equal(DateTime.Today, p.PinChangedDate);
            // The maximum period is written as 3650.
            Assert.Equal("pcp=3650;pcd=" + DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Decode(p));
        }
    }
}
