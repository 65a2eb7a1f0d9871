/*
 * Exercises Token against a software PKCS#11 module through TestToken: initialisation, login and
 * PIN changes, data objects and the PIN policy object, secret and asymmetric keys, certificate
 * import, and containers. Token's cached object lists are updated by its own create and delete
 * calls and reloaded by the Refresh methods, so tests refresh, or close and build a new Token on
 * the same Slot, to see what is actually stored. NewData and GostPublicKeyInfo build inputs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Net.Sf;
using Net.Sf.Pkcs11;
using Net.Sf.Pkcs11.Objects;
using Net.Sf.Pkcs11.Wrapper;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Xunit;

namespace Security.Tests
{
    public class TokenTests
    {
        [Fact]
        public void TokenInfoAndMechanisms()
        {
            var token = TestToken.Blank();
            Assert.False(token.TokenInfo.TokenInitialized);
            Assert.Equal(TokenModel.Default, token.Model);
            Assert.Contains(CKM.AES_KEY_GEN, token.MechanismList);
            // PKCS#11 reports AES key sizes in bytes, so 32 is the AES-256 maximum.
            Assert.Equal(32u, token.GetMechanismInfo(CKM.AES_KEY_GEN).MaxKeySize);
            token.InitToken(TestToken.SoPin.GetSecureString(), "info");
            Assert.True(token.TokenInfo.TokenInitialized);
        }

        [Fact]
        public void InitTokenRemovesObjects()
        {
            var token = TestToken.LoggedIn();
            token.CreateObject(NewData("old", new byte[] { 1 }));
            // A new Token on the slot is not in admin mode, while the one that has just run
            // InitToken is.
            Assert.False(new Token(token.Slot).IsAdminMode);
            token.InitToken(TestToken.SoPin.GetSecureString(), "again");
            Assert.True(token.IsAdminMode);
            // After re-initialisation, the SO must set the user PIN again before the user can log
            // in.
            token.UnlockUserPin(TestToken.SoPin.GetSecureString(), TestToken.UserPin.GetSecureString());
            token.Login(TestToken.UserPin.GetSecureString());
            token.RefreshAllObjects();
            Assert.Empty(token.DataObjects);
        }

        [Fact]
        public void LoginLoginAsSoLogout()
        {
            var token = TestToken.LoggedIn();
            Assert.True(token.IsUserPinEntered);
            token.Logout();
            Assert.False(token.IsUserPinEntered);
            Assert.Equal(CKR.PIN_INCORRECT, Assert.Throws<TokenException>(() => token.Login("000000".GetSecureString())).ErrorCode);
            Assert.Equal(CKR.PIN_INCORRECT, Assert.Throws<TokenException>(() => token.LoginAsSo("000000".GetSecureString())).ErrorCode);
            // IsUserPinEntered is true after an SO login as well.
            token.LoginAsSo(TestToken.SoPin.GetSecureString());
            Assert.True(token.IsUserPinEntered);
            // Dispose closes the session, so the SO is no longer logged in
            token.Dispose();
            new Token(token.Slot).Login(TestToken.UserPin.GetSecureString());
        }

        [Fact]
        public void SetPinAndUnlock()
        {
            var token = TestToken.LoggedIn();
            // The third argument picks the PIN: false changes the user PIN and true the SO PIN,
            // after which the old PINs are refused.
            token.SetPin(TestToken.UserPin.GetSecureString(), "11112222".GetSecureString(), false);
            token.SetPin(TestToken.SoPin.GetSecureString(), "33334444".GetSecureString(), true);
            Assert.Throws<TokenException>(() => token.Login(TestToken.UserPin.GetSecureString()));
            token.Login("11112222".GetSecureString());
            token.Logout();
            Assert.Throws<TokenException>(() => token.LoginAsSo(TestToken.SoPin.GetSecureString()));
            token.Close();
            // The new SO PIN sets the user PIN to 55556666.
            token.UnlockUserPin("33334444".GetSecureString(), "55556666".GetSecureString());
            token.Login("55556666".GetSecureString());
        }

        [Fact]
        public void DataObjects()
        {
            var token = TestToken.LoggedIn();
            var created = (Data)token.CreateObject(NewData("first", new byte[] { 1, 2 }));
            // CreateObject returns the same instance it adds to DataObjects; after the refresh,
            // the list holds objects read back from the token.
            Assert.Same(created, token.DataObjects.Single());
            token.RefreshDataObjects();
            var data = token.DataObjects.Single();
            Assert.Equal(new byte[] { 1, 2 }, data.Value.Value);
            data.Label.Value = "renamed".ToCharArray();
            data.Value.Value = new byte[] { 3 };
            // SaveObject writes the changed label and value, confirmed after a full refresh.
            token.SaveObject(data);
            token.RefreshAllObjects();
            Assert.Equal("renamed", token.DataObjects.Single().Label.StringValue);
            Assert.Equal(new byte[] { 3 }, token.DataObjects.Single().Value.Value);
            // Deleting removes the object from the cached list at once, and neither refresh brings
            // it back.
            token.DeleteObject(token.DataObjects.Single());
            Assert.Empty(token.DataObjects);
            token.RefreshKeysAndCertificates();
            token.RefreshDataObjects();
            Assert.Empty(token.DataObjects);
        }

        [Fact]
        public void PinPolicyDrivesUserPinExpiration()
        {
            var token = TestToken.LoggedIn();
            // The policy sets a 30-day period, with the last change 10 days ago.
            token.CreateObject(new PinPolicy(30, DateTime.Today.AddDays(-10)));
            token.CreateObject(NewData("plain", new byte[] { 1 }));
            token.Close();
            var other = new Token(token.Slot);
            // The policy is read only by RefreshDataObjects and is kept out of DataObjects, which
            // lists only "plain".
            Assert.False(other.IsUserPinPolicyEnabled);
            other.RefreshDataObjects();
            Assert.Equal("plain", other.DataObjects.Single().Label.StringValue);
            Assert.True(other.IsUserPinPolicyEnabled);
            Assert.Equal(30, other.UserPinChangePeriod);
            Assert.Equal(DateTime.Today.AddDays(-10), other.UserPinChangedDate);
            // 30 - 10 = 20 days remain, so the PIN has not expired.
            Assert.Equal(20, other.DaysForUserPinExpiration);
            Assert.False(other.IsUserPinExpired);

            // Changing the user PIN moves the policy's change date to today, as a third session
            // reads back.
            other.SetPin(TestToken.UserPin.GetSecureString(), "11112222".GetSecureString(), false);
            var third = new Token(token.Slot);
            third.Login("11112222".GetSecureString());
            third.RefreshDataObjects();
            Assert.Equal(DateTime.Today, third.UserPinChangedDate);
        }

        [Fact]
        public void CorruptPinPolicyIsRefused()
        {
            var token = TestToken.LoggedIn();
            foreach (var text in new[] { "pcp=x;pcd=2020-01-01", "pcp=30;pcd=01.01.2020" })
            {
                // Builds a data object with the policy's label and application, whose text has a
                // non-numeric period or a date not in yyyy-MM-dd; CreateObject refuses both with
                // PinPolicyDataException.
                var data = NewData(PinPolicy.PinPolicyDataObjectName, Encoding.ASCII.GetBytes(text).Select(b => (byte)(b ^ 0xB9)).ToArray());
                data.Application.Value = PinPolicy.PinPolicyDataObjectAppName.ToCharArray();
                Assert.Throws<PinPolicyDataException>(() => token.CreateObject(data));
            }
        }

        /// <summary>
        /// The DES row has no cipher, so only storing and generating a key are checked.
        /// </summary>
        [Theory]
        [InlineData(CKM.AES_KEY_GEN, CKM.AES_ECB, 16)]
        [InlineData(CKM.DES_KEY_GEN, null, 8)]
        [InlineData(CKM.DES3_KEY_GEN, CKM.DES3_ECB, 24)]
        public void SecretKeysEncryptAndDecrypt(CKM keyGen, CKM? cipher, int keyLength)
        {
            var token = TestToken.LoggedIn();
            var message = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            // The key bytes are 7, 14, 21 and so on; even 24 bytes end at 168, which fits in a
            // byte.
            var value = Enumerable.Range(1, keyLength).Select(i => (byte)(i * 7)).ToArray();
            // Extractable lets the stored value be read back by the next assertion.
            token.StoreKey(new Mechanism(keyGen), value, extractable: true);
            var stored = (SecretKey)token.KeyObjects.Single();
            Assert.Equal(value, stored.Value.Value);
            var generated = token.GenerateKey(new Mechanism(keyGen), null);
            Assert.Equal(2, token.KeyObjects.Count);
            // SoftHSM2 makes DES keys but refuses DES_ECB with them
            foreach (var key in cipher == null ? new SecretKey[0] : new[] { stored, generated })
            {
                // The 16-byte message is a whole number of AES and DES3 blocks, as ECB without
                // padding requires.
                var encrypted = token.Encrypt(new Mechanism(cipher.Value), key, message);
                Assert.NotEqual(message, encrypted);
                Assert.Equal(message, token.Decrypt(new Mechanism(cipher.Value), key, encrypted));
            }
        }

        [Fact]
        public void RsaKeyPairSignsAndDecrypts()
        {
            var token = TestToken.LoggedIn();
            var pair = token.GenerateKeyPair(new Mechanism(CKM.RSA_PKCS_KEY_PAIR_GEN), 1024);
            var publicKey = Certificates.RsaPublic(pair);
            Assert.Equal(1024, publicKey.Modulus.BitLength);
            var hash = DigestUtilities.CalculateDigest("SHA-256", new byte[] { 1, 2, 3 });
            var verifier = new Pkcs1Encoding(new RsaEngine());
            verifier.Init(false, publicKey);
            // The verifier recovers exactly the given hash after PKCS#1 unpadding, so SignHash
            // pads the bytes it is given and adds no DigestInfo.
            var signature = token.SignHash(hash, pair.PrivateKey);
            Assert.Equal(hash, verifier.ProcessBlock(signature, 0, signature.Length));
            var encryptor = new Pkcs1Encoding(new RsaEngine());
            encryptor.Init(true, publicKey);
            // Encrypted locally with PKCS#1 under the token's public key, then recovered by
            // RsaDecrypt.
            var encrypted = encryptor.ProcessBlock(hash, 0, hash.Length);
            Assert.Equal(hash, token.RsaDecrypt((RSAPrivateKey)pair.PrivateKey, encrypted));
        }

        [Fact]
        public void EcKeyPairAndHash()
        {
            var token = TestToken.LoggedIn();
            var pair = token.GenerateKeyPair(new Mechanism(CKM.EC_KEY_PAIR_GEN), 256);
            // 65 bytes is an uncompressed point: 0x04 followed by 32-byte x and y, the form
            // DecodePoint reads in ImportCertificates.
            Assert.Equal(65, ((GostEcDsaPublicKey)pair.PublicKey).ValueBytes.Length);
            Assert.IsType<GostEcDsaPrivateKey>(pair.PrivateKey);
            // The standard SHA-256 test vector for "abc".
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD",
                token.GetHash(Encoding.ASCII.GetBytes("abc"), new Mechanism(CKM.SHA256)).ToHexString());
            token.Close();
            var other = new Token(token.Slot);
            other.Login(TestToken.UserPin.GetSecureString());
            other.RefreshKeysAndCertificates();
            // After reopening, both the public and the private key carry the pair's Id.
            Assert.Equal(2, other.KeyObjects.Count(k => k.Id.Value.SequenceEqual(pair.PublicKey.Id.Value)));
        }

        [Fact]
        public void ImportCertificates()
        {
            var token = TestToken.LoggedIn();
            var rsa = token.GenerateKeyPair(new Mechanism(CKM.RSA_PKCS_KEY_PAIR_GEN), 1024);
            var ec = token.GenerateKeyPair(new Mechanism(CKM.EC_KEY_PAIR_GEN), 256);
            var curve = NistNamedCurves.GetByName("P-256");
            // The token's EC point is decoded on P-256 so that a certificate can be issued for the
            // same key.
            var ecPublic = new ECPublicKeyParameters("EC", curve.Curve.DecodePoint(((GostEcDsaPublicKey)ec.PublicKey).ValueBytes),
                SecObjectIdentifiers.SecP256r1);
            var file = Path.GetTempFileName();
            token.Close();
            token = new Token(token.Slot);
            token.Login(TestToken.UserPin.GetSecureString());

            File.WriteAllBytes(file, Certificates.Issue(ecPublic, "ec", DateTime.UtcNow.AddDays(100)).GetEncoded());
            token.ImportCertificate(file, false);
            // The EC certificate takes the Id and label of its matching key pair and can then sign
            // in attached mode.
            Assert.Equal(ec.PublicKey.Id.Value, token.CertificateObjects.Last().Id.Value);
            Assert.Equal(ec.PublicKey.Label.StringValue, token.CertificateObjects.Last().Label.StringValue);
            Assert.NotEmpty(token.Pkcs7Sign(new byte[] { 1 }, token.CertificateObjects.Last(), 0));

            File.WriteAllBytes(file, Certificates.Issue(Certificates.RsaPublic(rsa), "rsa", DateTime.UtcNow.AddDays(5)).GetEncoded());
            token.ImportCertificate(file, false);
            Assert.Equal(rsa.PrivateKey.Id.Value, token.CertificateObjects.Last().Id.Value);

            var gost = GostPublicKeyInfo();
            var gostCert = Certificates.Issue(gost, "gost", DateTime.UtcNow.AddDays(100));
            File.WriteAllBytes(file, gostCert.GetEncoded());
            token.ImportCertificate(file, false);
            // The GOST certificate matches no key on the token, so its Id is the UTF-8 text of its
            // decimal serial.
            Assert.Equal(Encoding.UTF8.GetBytes(gostCert.SerialNumber.ToString()), token.CertificateObjects.Last().Id.Value);

            var ed = new Ed25519KeyPairGenerator();
            ed.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            File.WriteAllBytes(file, Certificates.Issue(ed.GenerateKeyPair().Public, "ed", DateTime.UtcNow.AddDays(5)).GetEncoded());
            // The Ed25519 certificate is refused and not stored, so the refresh still counts
            // three.
            Assert.Throws<UnsupportedCertificateException>(() => token.ImportCertificate(file, false));

            token.RefreshCertificateObjects();
            Assert.Equal(3, token.CertificateObjects.Count);
            // Only the RSA certificate, valid for 5 days, expires within 30 days; the others run
            // for 100.
            Assert.Equal(rsa.PrivateKey.Id.Value, token.GetExpiringCertificates(TimeSpan.FromDays(30)).Single().Id.Value);
        }

        [Fact]
        public void DeleteAndRenameContainers()
        {
            var token = TestToken.LoggedIn();
            var first = token.GenerateKeyPair(new Mechanism(CKM.RSA_PKCS_KEY_PAIR_GEN), 1024);
            var second = token.GenerateKeyPair(new Mechanism(CKM.EC_KEY_PAIR_GEN), 256);
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, Certificates.Issue(Certificates.RsaPublic(first), "rsa", DateTime.UtcNow.AddDays(5)).GetEncoded());
            token.ImportCertificate(file, false);
            var third = token.GenerateKeyPair(new Mechanism(CKM.RSA_PKCS_KEY_PAIR_GEN), 1024);

            var certificate = token.CertificateObjects.Single();
            // Renaming with a certificate also relabels the certificate; third has none, so null
            // is passed.
            token.RenameContainer(first, certificate, "first");
            token.RenameContainer(third, null, "renamed");
            token.RefreshKeysAndCertificates();
            // The certificate keeps the same handle and value, so renaming changes it in place.
            Assert.Equal(certificate.HObj, token.CertificateObjects.Single(c => c.Label.StringValue == "first").HObj);
            Assert.Equal(certificate.Value.Value, token.CertificateObjects.Single().Value.Value);
            token.DeleteKeyPair(second);
            // DeleteKeyPair removes second, and DeleteContainer removes first together with its
            // certificate, leaving the two keys of third.
            token.DeleteContainer(first, token.CertificateObjects.Single());
            token.RefreshKeysAndCertificates();
            Assert.Empty(token.CertificateObjects);
            Assert.Equal(new[] { "renamed", "renamed" }, token.KeyObjects.Select(k => k.Label.StringValue));
        }

        static Data NewData(string label, byte[] value)
        {
            var data = new Data();
            data.Label.Value = label.ToCharArray();
            data.Application.Value = "tests".ToCharArray();
            data.Value.Value = value;
            // A token object that is not private: stored persistently and readable without login.
            data.Token.Value = true;
            data.Private.Value = false;
            return data;
        }


        /// A GOST R 34.10-2012 (256) public key: x and y little-endian in an OCTET STRING.
        static SubjectPublicKeyInfo GostPublicKeyInfo()
        {
            var parameters = ECGost3410NamedCurves.GetByOidX9(CryptoProObjectIdentifiers.GostR3410x2001CryptoProA);
            // The public point is 12345 times the generator on the CryptoPro A curve.
            var q = parameters.G.Multiply(BigInteger.ValueOf(12345)).Normalize();
            // Each coordinate is reversed into little-endian order before x and y are concatenated
            // into the OCTET STRING.
            var x = q.AffineXCoord.ToBigInteger().ToByteArrayUnsigned().Reverse();
            var y = q.AffineYCoord.ToBigInteger().ToByteArrayUnsigned().Reverse();
            // The algorithm OID comes from Net.Sf's constants, while the parameters name the
            // CryptoPro A curve and a GOST R 34.11-94 parameter set.
            var algorithm = new AlgorithmIdentifier(Net.Sf.Constants.CryptoProOids.GostR3410x2012_256,
                new Gost3410PublicKeyAlgParameters(CryptoProObjectIdentifiers.GostR3410x2001CryptoProA, CryptoProObjectIdentifiers.GostR3411x94CryptoProParamSet));
            return new SubjectPublicKeyInfo(algorithm, new DerOctetString(x.Concat(y).ToArray()));
        }
    }
}
