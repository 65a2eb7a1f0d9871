/*
 * Runs the maker-specific token functions on a freshly blanked test token and checks what they
 * leave behind. Each test first calls Init to initialise the token with an SO PIN, try counts, a
 * user PIN change period and an optional profile, then logs in and acts. Profiles are saved and
 * reloaded through the CRC file format before use. The tests check the PIN policy data objects,
 * PIN locking, CryptoPro container certificates found in the token's state folder, enrolment and
 * the recorded history.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Net.Sf;
using Net.Sf.History;
using Net.Sf.Pkcs11;
using Net.Sf.Pkcs11.Wrapper;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Xunit;

namespace Security.Tests
{
    /// The maker's functions, through the stand-in library.
    public class VendorTests
    {
        const string SoPin = TestToken.SoPin;
        const string Pin = TestToken.UserPin;

        /// <summary>
        /// Builds a profile, then saves it to a temporary file and loads it back, so every test
        /// profile has gone through the CRC format.
        /// </summary>
        static Profile NewProfile(byte sm, byte conf)
        {
            var profile = new Profile { Name = "test", Id = 7, DataFileSize = 10, DataFileCount = 11, CertFileSize = 12, CertFileCount = 13,
                PubFileCount = 14, PrFileCount = 15, SkFileCount = 16, Sm = sm, Conf = conf };
            // The assertion in InitTokenWithProfile expects the last two values back as the
            // version 2.3 and the middle three as the public, private and secret key file sizes.
            // The first two are replaced by Init's try counts, 4 and 6.
            profile.LoadFromToken(1, 1, 20, 21, 22, 2, 3);
            var file = Path.GetTempFileName();
            ProfileWithCrc.SaveProfile(profile, file);
            return ProfileWithCrc.LoadProfile(file);
        }

        /// <summary>
        /// The token must start with no profile. The profile argument is handed to the init call
        /// unchanged, and null is allowed.
        /// </summary>
        static Token Init(byte soTries, byte userTries, int period, Profile profile = null)
        {
            var token = TestToken.Blank();
            Assert.Null(token.Profile);
            token.SolrodorInitToken(SoPin.GetSecureString(), "vendor", soTries, userTries, period, profile);
            return token;
        }

        [Fact]
        public void InitTokenWritesPinPolicy()
        {
            // A new Token on the same slot reads the policy that initialisation wrote.
            var token = new Token(Init(3, 5, 30).Slot);
            token.RefreshDataObjects();
            Assert.True(token.IsUserPinPolicyEnabled);
            Assert.Equal(30, token.UserPinChangePeriod);
            // A 30 day period is expected to back-date the last change by 30 days, so the user PIN
            // counts as expired straight away.
            Assert.Equal(DateTime.Today.AddDays(-30), token.UserPinChangedDate);
            Assert.True(token.IsUserPinExpired);

            // With period 0 there is no policy, and the data objects are read after a user login.
            token = new Token(Init(3, 5, 0).Slot);
            token.Login(Pin.GetSecureString());
            token.RefreshDataObjects();
            Assert.False(token.IsUserPinPolicyEnabled);
        }

        [Fact]
        public void InitTokenWithProfile()
        {
            var token = Init(4, 6, 30, NewProfile(1, 0x02));
            var profile = token.Profile;
            Assert.Equal(new byte[] { 2, 3, 7, 4, 6, 10, 11, 12, 13, 20, 14, 21, 15, 22, 16, 1, 0x02 },
                new[] { profile.VersionMajor, profile.VersionMinor, profile.Id, profile.SoPinRc, profile.UserPinRc,
                    profile.DataFileSize, profile.DataFileCount, profile.CertFileSize, profile.CertFileCount, profile.PubFileSize,
                    profile.PubFileCount, profile.PrFileSize, profile.PrFileCount, profile.SkFileSize, profile.SkFileCount, profile.Sm, profile.Conf });
            Assert.True(token.IsSmSupported());
            token = new Token(token.Slot);
            token.RefreshDataObjects();
            // Even with a 30 day period, initialising with a profile is expected to leave the PIN
            // policy disabled.
            Assert.False(token.IsUserPinPolicyEnabled);
            Assert.False(Init(3, 3, 0, NewProfile(0, 0)).IsSmSupported());
        }

        [Fact]
        public void TryCountsLockThePins()
        {
            // The user PIN gets 3 tries and the SO PIN 2. Three wrong user logins use them up, so
            // the right PIN then fails with PIN_LOCKED.
            var token = Init(2, 3, 0);
            for (var i = 0; i < 3; i++)
                Assert.Equal(CKR.PIN_INCORRECT, Assert.Throws<TokenException>(() => token.Login("0000".GetSecureString())).ErrorCode);
            Assert.Equal(CKR.PIN_LOCKED, Assert.Throws<TokenException>(() => token.Login(Pin.GetSecureString())).ErrorCode);
            // Unlocking with the SO PIN sets a new user PIN, and logging in with it proves the
            // lock is gone.
            token.UnlockUserPin(SoPin.GetSecureString(), "11112222".GetSecureString());
            token.Login("11112222".GetSecureString());
            token.Logout();
            for (var i = 0; i < 2; i++)
                Assert.Throws<TokenException>(() => token.LoginAsSo("0000".GetSecureString()));
            Assert.Equal(CKR.SO_PIN_LOCKED, Assert.Throws<TokenException>(() => token.LoginAsSo(SoPin.GetSecureString())).ErrorCode);
        }

        [Fact]
        public void CryptoProContainers()
        {
            var token = Init(3, 3, 0);
            var keys = Certificates.RsaKeys();
            // Three certificates share one key: "soon" expires in 10 days, "later" in 300.
            var soon = Certificates.Issue(keys.Public, "soon", DateTime.UtcNow.AddDays(10));
            var usage = new X509ExtensionsGenerator();
            // Tag 1 of PrivateKeyUsagePeriod is notAfter, so this certificate's key stops being
            // usable in 5 days while the certificate lasts 300.
            usage.AddExtension(X509Extensions.PrivateKeyUsagePeriod, false,
                new DerSequence(new DerTaggedObject(false, 1, new DerGeneralizedTime(DateTime.UtcNow.AddDays(5)))));
            var keyUsageSoon = Certificates.Issue(keys.Public, "usage", DateTime.UtcNow.AddDays(300), usage.Generate());
            var later = Certificates.Issue(keys.Public, "later", DateTime.UtcNow.AddDays(300));
            var names = new[] { "Контейнер", "soon", "usage" };
            var folder = Path.Combine(TestToken.StateDir(token), "cryptopro");
            Directory.CreateDirectory(folder);
            // Each file is named by the hex of the container name in code page 1251 plus ".cer",
            // so "Контейнер" holds "later", "soon" holds "soon" and "usage" holds the key usage
            // certificate.
            for (var i = 0; i < 3; i++)
                File.WriteAllBytes(Path.Combine(folder, Encoding.GetEncoding(1251).GetBytes(names[i]).ToHexString() + ".cer"),
                    new[] { later, soon, keyUsageSoon }[i].GetEncoded());

            token.Login(Pin.GetSecureString());
            token.RefreshKeysAndCertificates();
            // Names are expected in the order of their hex file names, not of the names
            // themselves.
            Assert.Equal(names.OrderBy(n => Encoding.GetEncoding(1251).GetBytes(n).ToHexString()), token.CryptoProContainerNames);
            Assert.Equal(later.GetEncoded(), token.GetCryptoProCertificate("Контейнер"));
            // Within a 30 day window both the 10 day certificate and the one whose key usage ends
            // in 5 days count as expiring, and "later" does not.
            var expiring = token.GetExpiringCertificatesIncludeCryptoPro(TimeSpan.FromDays(30)).Select(c => c.Value.Value).ToList();
            Assert.Equal(2, expiring.Count);
            Assert.Contains(soon.GetEncoded(), expiring);
            Assert.Contains(keyUsageSoon.GetEncoded(), expiring);

            // A wrong PIN must fail without logging the user out or removing any container.
            Assert.Equal(CKR.PIN_INCORRECT, Assert.Throws<TokenException>(() => token.SolrodorCspFormat("0000".GetSecureString())).ErrorCode);
            Assert.True(token.IsUserPinEntered);
            token.RefreshCryptoProContainerNames();
            Assert.Equal(3, token.CryptoProContainerNames.Count);
            token.SolrodorCspFormat(Pin.GetSecureString());
            token.RefreshCryptoProContainerNames();
            Assert.Empty(token.CryptoProContainerNames);
        }

        [Fact]
        public void EnrollNeedsBiometricProfile()
        {
            // Without the 0x04 flag in the profile's Conf, enrolment is refused. With it, the
            // profile reports biometric support and enrolment succeeds.
            Assert.Throws<TokenException>(() => Init(3, 3, 0, NewProfile(0, 0)).SolrodorEnroll());
            var token = Init(3, 3, 0, NewProfile(0, 0x04));
            Assert.True(token.Profile.IsTokenSupportsBiometric());
            token.SolrodorEnroll();
        }

        [Fact]
        public void HistoryRecordsWhatTheTokenDid()
        {
            // Two seconds of slack on each side keep the timestamp check from failing on clock
            // granularity.
            var start = DateTime.Now.AddSeconds(-2);
            var token = Init(3, 3, 0, NewProfile(0, 0x04));
            token.Login(Pin.GetSecureString());
            token.SolrodorEnroll();
            token.SolrodorCspFormat(Pin.GetSecureString());
            var history = token.History;
            // Enrolment is logged as a client event and CSP format as a CSP event.
            Assert.Equal(new[] { HistoryEvent.TokenInit, HistoryEvent.UserLogin, HistoryEvent.Enroll, HistoryEvent.CspFormat },
                history.Select(h => h.Event).ToArray());
            Assert.Equal(new[] { HistorySource.PkiClient, HistorySource.PkiClient, HistorySource.PkiClient, HistorySource.Csp },
                history.Select(h => h.Source).ToArray());
            Assert.All(history, h => Assert.InRange(h.Moment, start, DateTime.Now.AddSeconds(2)));

            // Changing the PIN is expected to log a user login and a PIN change, and the SO login
            // adds a third entry, for 7 in all.
            token.SetPin(Pin.GetSecureString(), "11112222".GetSecureString(), false);
            token.LoginAsSo(SoPin.GetSecureString());
            Assert.Equal(new[] { HistoryEvent.UserLogin, HistoryEvent.UserPinChange, HistoryEvent.SoLogin },
                token.History.Skip(4).Select(h => h.Event).ToArray());
            token.SolrodorEnroll();
            // History is cached: the enrolment is not counted until RefreshHistory reads it again.
            Assert.Equal(7, token.History.Count);
            token.RefreshHistory();
            Assert.Equal(HistoryEvent.Enroll, token.History.Last().Event);
            token.SolrodorEnroll();
            token.Logout();
            // The second enrolment is counted by the time of the logout, giving 9, and the logout
            // adds no entry of its own.
            Assert.Equal(9, token.History.Count);
        }
    }
}
