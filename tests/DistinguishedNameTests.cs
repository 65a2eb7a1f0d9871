/*
 * Pins down DistinguishedName's setters and ToArray. Numeric identifiers are left-padded with
 * zeros to fixed widths, a value of the wrong length or form leaves the previous value in place,
 * and empty or null fields are dropped. ToArray returns a flat list of alternating OID and value
 * in a fixed order.
 */
using Net.Sf;
using Xunit;

namespace Security.Tests
{
    public class DistinguishedNameTests
    {
        [Fact]
        public void ShortIdentifiersArePaddedWithZeros()
        {
            // The widths are OgrnIp 15, Ogrn 13, Inn 12 and Snils 11; for example "12345" gains 7
            // zeros to reach 12 digits.
            var dn = new DistinguishedName { Inn = "12345", Snils = "123", Ogrn = "1", OgrnIp = "1" };
            Assert.Equal(new[]
            {
                "1.2.643.100.5", "000000000000001",
                "1.2.643.100.1", "0000000000001",
                "1.2.643.3.131.1.1", "000000012345",
                "1.2.643.100.3", "00000000123",
            }, dn.ToArray());
        }

        [Fact]
        public void InvalidIdentifiersKeepOldValue()
        {
            var dn = new DistinguishedName
            {
                Inn = "123456789012", Snils = "12345678901", Ogrn = "1234567890123",
                OgrnIp = "123456789012345", InnOrg = "1234567890",
            };
            // Each new value is one digit longer than its width, so every assignment is refused.
            dn.Inn = "1234567890123";
            dn.Snils = "123456789012";
            dn.Ogrn = "12345678901234";
            dn.OgrnIp = "1234567890123456";
            // InnOrg is not padded: both 9 and 11 digits are refused, and the 10-digit value
            // stays.
            dn.InnOrg = "123456789";
            dn.InnOrg = "12345678901";
            Assert.Equal("123456789012", dn.Inn);
            Assert.Equal("12345678901", dn.Snils);
            Assert.Equal("1234567890123", dn.Ogrn);
            Assert.Equal("123456789012345", dn.OgrnIp);
            Assert.Equal("1234567890", dn.InnOrg);
        }

        [Fact]
        public void NonNumericIdentificationKindIgnored()
        {
            // " 07" is read as a number and stored as "7"; the later non-numeric "abc" is ignored.
            var dn = new DistinguishedName { IdentificationKind = " 07" };
            dn.IdentificationKind = "abc";
            Assert.Equal("7", dn.IdentificationKind);
        }

        [Fact]
        public void EmptyFieldsSkipped()
        {
            // Empty strings add nothing, and assigning null clears a field that was set, so only
            // City remains.
            var dn = new DistinguishedName { Inn = "", Snils = "1", Email = "", City = "Moscow", CommonName = "" };
            dn.Snils = null;
            dn.InnOrg = null;
            Assert.Equal(new[] { "2.5.4.7", "Moscow" }, dn.ToArray());
        }

        [Fact]
        public void ToArrayOrderOfOids()
        {
            var dn = new DistinguishedName
            {
                CommonName = "cn", Surname = "sn", GivenName = "gn", UnstructuredName = "un",
                Email = "e@x", Title = "t", Department = "ou", Organization = "o",
                StreetAddress = "st", City = "l", State = "s", Country = "RU",
                Inn = "123456789012", InnOrg = "1234567890", Snils = "12345678901",
                Ogrn = "1234567890123", OgrnIp = "123456789012345",
            };
            // The identifiers come first (OgrnIp, Ogrn, Inn, Snils, InnOrg), followed by the
            // standard attributes from country down to common name.
            Assert.Equal(new[]
            {
                "1.2.643.100.5", "123456789012345",
                "1.2.643.100.1", "1234567890123",
                "1.2.643.3.131.1.1", "123456789012",
                "1.2.643.100.3", "12345678901",
                "1.2.643.100.4", "1234567890",
                "2.5.4.6", "RU",
                "2.5.4.8", "s",
                "2.5.4.7", "l",
                "2.5.4.9", "st",
                "2.5.4.10", "o",
                "2.5.4.11", "ou",
                "1.2.840.113549.1.9.2", "un",
                "2.5.4.12", "t",
                "1.2.840.113549.1.9.1", "e@x",
                "2.5.4.42", "gn",
                "2.5.4.4", "sn",
                "2.5.4.3", "cn",
            }, dn.ToArray());
        }
    }
}
