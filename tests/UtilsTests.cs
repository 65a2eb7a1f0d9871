/*
 * Checks the byte and string helpers against small inputs with known answers: hex and decimal
 * rendering, hex parsing, slicing, Base64 decoding, left zero padding and the SecureString
 * conversions.
 */
using System;
using System.Text;
using Net.Sf.Pkcs11;
using Xunit;

namespace Security.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void ToHexString()
        {
            Assert.Equal("0A1BFF", new byte[] { 0x0A, 0x1B, 0xFF }.ToHexString());
        }

        [Fact]
        public void ToDecStringIsLittleEndian()
        {
            // The two bytes are read least significant first, so 0x01 + 0x02 * 256 gives 513.
            Assert.Equal("513", new byte[] { 0x01, 0x02 }.ToDecString());
        }

        [Fact]
        public void StringToByteArray()
        {
            // Spaces, dashes and lower case are skipped when parsing, while an odd digit count
            // such as "ABC" is expected to throw.
            Assert.Equal(new byte[] { 0x0A, 0x1B, 0xFF }, Utils.StringToByteArray(" 0a-1B ff "));
            Assert.Throws<ArgumentException>(() => Utils.StringToByteArray("ABC"));
        }

        [Fact]
        public void SubArray()
        {
            // The arguments are a start index and a length, so 1 and 3 take the second through
            // fourth bytes.
            Assert.Equal(new byte[] { 2, 3, 4 }, new byte[] { 1, 2, 3, 4, 5 }.SubArray(1, 3));
        }

        [Fact]
        public void DecodeBase64IgnoresWhitespace()
        {
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, Utils.DecodeBase64(" AQID\r\n\tBA== "));
        }

        [Fact]
        public void AddLeadingZeroes()
        {
            Assert.Equal(new byte[] { 0, 0, 0xAB }, Utils.AddLeadingZeroes(new byte[] { 0xAB }, 3));
            var full = new byte[] { 1, 2 };
            // An array already at the requested length is expected back as the same instance, not
            // a padded copy.
            Assert.Same(full, Utils.AddLeadingZeroes(full, 2));
        }

        [Fact]
        public void SecureStringRoundTrip()
        {
            // The PIN is plain ASCII, so its ANSI bytes equal the ASCII encoding and its Unicode
            // bytes are UTF-16LE, two bytes per character.
            var s = "Pin-12ab".GetSecureString();
            Assert.Equal(Encoding.ASCII.GetBytes("Pin-12ab"), s.GetBytesAnsi());
            Assert.Equal(Encoding.Unicode.GetBytes("Pin-12ab"), s.GetBytesUnicode());
        }
    }
}
