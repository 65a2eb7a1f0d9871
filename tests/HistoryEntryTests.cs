/*
 * Checks how HistoryEntry decodes a six-byte record. The first four bytes are a big-endian count
 * of seconds from the epoch the test builds in UTC, and the result is given in local time. The
 * fifth byte yields both a source and an event, worked through in the theory cases; a record that
 * is too short is refused.
 */
using System;
using Net.Sf.History;
using Xunit;

namespace Security.Tests
{
    public class HistoryEntryTests
    {
        [Fact]
        public void MomentIsBigEndianSecondsSince2016InLocalTime()
        {
            // 0x01020304 is 16909060 seconds; byte 0x02 sets source and event, and the last byte
            // plays no part here.
            var e = new HistoryEntry(new byte[] { 0x01, 0x02, 0x03, 0x04, 0x02, 0x00 });
            var expected = new DateTime(2016, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(0x01020304).ToLocalTime();
            Assert.Equal(expected, e.Moment);
            Assert.Equal(DateTimeKind.Local, e.Moment.Kind);
        }

        /// <summary>
        /// 0x02 has neither top bit set: the source is PkiClient and the event is unchanged. In
        /// 0x87, bit 7 gives Csp and is cleared. In 0x43, bit 6 alone gives Unknown and is cleared.
        /// In 0xC4, both top bits give Unknown, and only bit 6 is cleared, leaving event 0x84.
        /// </summary>
        [Theory]
        [InlineData(0x02, HistorySource.PkiClient, 0x02)]
        [InlineData(0x87, HistorySource.Csp, 0x07)]
        [InlineData(0x43, HistorySource.Unknown, 0x03)]
        [InlineData(0xC4, HistorySource.Unknown, 0x84)]
        public void SourceBitsAndEvent(byte raw, HistorySource source, byte evt)
        {
            var e = new HistoryEntry(new byte[] { 0, 0, 0, 0, raw, 0 });
            Assert.Equal(source, e.Source);
            Assert.Equal((HistoryEvent)evt, e.Event);
        }

        [Fact]
        public void TooShortThrows()
        {
            // A five-byte record throws ArgumentException.
            Assert.Throws<ArgumentException>(() => new HistoryEntry(new byte[5]));
        }
    }
}
