/*
 * Round-trips a Profile through ProfileWithCrc's file format and checks that changing one byte of
 * the saved data makes loading fail. xUnit creates a new instance for each test, so every test
 * gets its own temporary file, which Dispose deletes.
 */
using System;
using System.IO;
using System.Text;
using Net.Sf;
using Xunit;

namespace Security.Tests
{
    public class ProfileWithCrcTests : IDisposable
    {
        private readonly string file = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(file);
        }

        private static Profile Sample()
        {
            var p = new Profile { Name = "ProfileNameXyz", Sm = 5, Conf = 6, Id = 9, CompatibleTokenModels = new[] { "A", "B" } };
            // LoadFromToken sets the seven numeric fields compared in the round-trip assertion, in
            // the same order, and its result is what gets saved.
            return p.LoadFromToken(10, 3, 64, 32, 16, 2, 1);
        }

        [Fact]
        public void SaveThenLoadGivesProfileBack()
        {
            ProfileWithCrc.SaveProfile(Sample(), file);
            var p = ProfileWithCrc.LoadProfile(file);
            Assert.Equal("ProfileNameXyz", p.Name);
            Assert.Equal(new[] { "A", "B" }, p.CompatibleTokenModels);
            Assert.Equal(new byte[] { 5, 6, 9, 10, 3, 64, 32, 16, 2, 1 },
                new[] { p.Sm, p.Conf, p.Id, p.SoPinRc, p.UserPinRc, p.PubFileSize, p.PrFileSize, p.SkFileSize, p.VersionMajor, p.VersionMinor });
        }

        [Fact]
        public void ChangedProfileDataRejected()
        {
            ProfileWithCrc.SaveProfile(Sample(), file);
            var bytes = File.ReadAllBytes(file);
            // The name is found as plain ASCII after at least one leading byte, so it is stored
            // readable inside the file.
            var at = Encoding.ASCII.GetString(bytes).IndexOf("ProfileNameXyz", StringComparison.Ordinal);
            Assert.True(at > 0);
            // Flipping the lowest bit turns 'P' into 'Q'. Assert.Throws needs the exact type, so
            // loading must throw a plain Exception whose message starts with "Corrupted profile".
            bytes[at] ^= 0x01;
            File.WriteAllBytes(file, bytes);
            var ex = Assert.Throws<Exception>(() => ProfileWithCrc.LoadProfile(file));
            Assert.StartsWith("Corrupted profile", ex.Message);
        }
    }
}
