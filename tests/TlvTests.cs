/*
 * Checks Tlv.Parse on BER-style tag, length and value bytes: constructed tags are split into
 * children, multi-byte tags and long-form lengths are read, and a length that runs past the input
 * throws.
 */
using System;
using System.Linq;
using Net.Sf.Pkcs11;
using Xunit;

namespace Security.Tests
{
    public class TlvTests
    {
        [Fact]
        public void ConstructedTagHasChildren()
        {
            // 0x30 is constructed, and its six value bytes hold the children 04 01 AA and 02 01
            // 05. A primitive child has null Children, while an empty constructed tag has an empty
            // array.
            var t = Tlv.Parse(new byte[] { 0x30, 0x06, 0x04, 0x01, 0xAA, 0x02, 0x01, 0x05 }).Single();
            Assert.Equal(2, t.Children.Length);
            Assert.Equal(new byte[] { 0x02 }, t.Children[1].Tag);
            Assert.Equal(new byte[] { 0x05 }, t.Children[1].Value);
            Assert.Null(t.Children[0].Children);
            Assert.Empty(Tlv.Parse(new byte[] { 0x30, 0x00 }).Single().Children);
        }

        [Fact]
        public void MultiByteTag()
        {
            // The low five bits of 0x9F are all set, so the tag continues into 0x36, and the
            // length is 2.
            var t = Tlv.Parse(new byte[] { 0x9F, 0x36, 0x02, 0x00, 0x01 }).Single();
            Assert.Equal("9F36", t.TagString);
            Assert.Equal(new byte[] { 0x00, 0x01 }, t.Value);
        }

        [Fact]
        public void LongFormLengths()
        {
            // 0x81 0x80 is one length byte giving 128; 0x82 0x01 0x00 is two bytes giving 256; the
            // two TLVs follow each other.
            var data = new byte[] { 0x04, 0x81, 0x80 }.Concat(new byte[0x80])
                .Concat(new byte[] { 0x04, 0x82, 0x01, 0x00 }).Concat(Enumerable.Repeat((byte)7, 0x100)).ToArray();
            var t = Tlv.Parse(data);
            Assert.Equal(new uint[] { 0x80, 0x100 }, t.Select(x => x.Length));
            Assert.Equal(0x100, t[1].Value.Count(b => b == 7));
        }

        [Fact]
        public void LengthPastEndThrows()
        {
            // The length is 5 but only two bytes follow; the exact type Exception is expected.
            Assert.Throws<Exception>(() => Tlv.Parse(new byte[] { 0x04, 0x05, 0x01, 0x02 }));
        }
    }
}
