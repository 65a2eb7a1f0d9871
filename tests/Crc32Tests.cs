/*
 * Checks Crc32.ComputeChecksum against the standard CRC-32 check value for the ASCII digits 1
 * through 9.
 */
using System.Text;
using Net.Sf;
using Xunit;

namespace Security.Tests
{
    public class Crc32Tests
    {
        [Fact]
        public void ChecksumOfKnownInput()
        {
            Assert.Equal(0xCBF43926u, Crc32.ComputeChecksum(Encoding.ASCII.GetBytes("123456789")));
        }
    }
}
