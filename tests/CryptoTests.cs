/*
 * Exercises a logged-in test token's PKI operations: PKCS#10 requests, attached, detached and
 * batch PKCS#7 signatures, the token's own verification against a CRL folder, the callback
 * attribute's encoding, and PKCS#12 import. Tokens come from TestToken.LoggedIn and certificates
 * from Certificates, so each result is checked with BouncyCastle rather than by the token itself.
 * WithCertificate is the shared setup: it generates an RSA pair on the token, issues a certificate
 * for it and imports it, leaving one certificate object that the signing tests pick with Single.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Net.Sf;
using Net.Sf.Objects;
using Net.Sf.Pkcs11;
using Net.Sf.Pkcs11.Objects;
using Net.Sf.Pkcs11.Wrapper;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace Security.Tests
{
    /// Certificate requests, PKCS#7 signing and verification, PKCS#12 import.
    public class CryptoTests
    {
        /// <summary>
        /// Content signed by most tests; Verify compares attached content against it.
        /// </summary>
        static readonly byte[] Document = Encoding.ASCII.GetBytes("document");


        /// A token with an RSA key pair and its certificate.
        static Token WithCertificate(out X509Certificate certificate)
        {
            var token = TestToken.LoggedIn();
            certificate = Certificates.Issue(Certificates.RsaPublic(token.GenerateKeyPair(new Mechanism(CKM.RSA_PKCS_KEY_PAIR_GEN), 1024)),
                "signer", DateTime.UtcNow.AddDays(100));
            // ImportCertificate reads from a path, so the DER bytes go through a temporary file.
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, certificate.GetEncoded());
            token.ImportCertificate(file, false);
            return token;
        }

        static void Verify(byte[] signature, byte[] data, X509Certificate certificate)
        {
            // A null data argument means the signature is attached and carries its own content;
            // otherwise data is given as detached content. If the content does not match,
            // SignerInformation.Verify throws CmsException, which Pkcs7FastSignSignsEachDocument
            // relies on.
            var signed = data == null ? new CmsSignedData(signature) : new CmsSignedData(new CmsProcessableByteArray(data), signature);
            Assert.True(signed.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single().Verify(certificate));
            // The attached check compares against Document, not the data argument, so it fits only
            // signatures made over Document.
            if (data == null)
                Assert.Equal(Document, (byte[])signed.SignedContent.GetContent());
        }

        [Fact]
        public void CertificateRequest()
        {
            var token = TestToken.LoggedIn();
            var pair = token.GenerateKeyPair(new Mechanism(CKM.RSA_PKCS_KEY_PAIR_GEN), 1024);
            // The identifiers are shorter than their fixed widths, so the padded values can be
            // checked below.
            var dn = new DistinguishedName { CommonName = "Иван", Email = "ivan@example.org", Inn = "123", Snils = "456", Ogrn = "789", IdentificationKind = "1" };
            var eku = new CertificateExtension(X509Extensions.ExtendedKeyUsage, new ExtendedKeyUsage(KeyPurposeID.IdKPClientAuth), false);
            // The attribute argument is a flat OID and value array, here the challenge password.
            // The last argument false returns DER bytes, while true (used further down) returns
            // PEM text.
            var request = new Pkcs10CertificationRequest(token.CreateCertificateRequest(dn, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment),
                pair, new[] { eku }, new[] { PkcsObjectIdentifiers.Pkcs9AtChallengePassword.Id, "secret" }, false));
            // The request verifies with the pair's public key, so the token signed it with that
            // pair's private key.
            Assert.True(request.Verify(Certificates.RsaPublic(pair)));
            var info = request.GetCertificationRequestInfo();
            var subject = info.Subject;
            // Each identifier is zero-padded to its own width: "123" becomes 12 digits, "456" 11
            // digits and "789" 13 digits.
            Assert.Equal("000000000123", subject.GetValueList(DistinguishedName.InnOid).Cast<string>().Single());
            Assert.Equal("00000000456", subject.GetValueList(DistinguishedName.SnilsOid).Cast<string>().Single());
            Assert.Equal("0000000000789", subject.GetValueList(DistinguishedName.OgrnOid).Cast<string>().Single());
            Assert.Equal("Иван", subject.GetValueList(X509Name.CN).Cast<string>().Single());
            // e-mail as IA5String (tag 0x16), as a CA wants it
            Assert.Contains("1610" + Encoding.ASCII.GetBytes("ivan@example.org").ToHexString(), subject.GetEncoded().ToHexString());
            // Attributes come back as the challenge password plus an extension request holding all
            // the extensions.
            var attributes = info.Attributes.ToArray().Select(AttributePkcs.GetInstance).ToList();
            Assert.Contains(attributes, a => a.AttrType.Equals(PkcsObjectIdentifiers.Pkcs9AtChallengePassword));
            var extensions = X509Extensions.GetInstance(attributes.Single(a => a.AttrType.Equals(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest)).AttrValues[0]);
            // The key usage given as an argument ends up as a critical extension, while the
            // extended key usage was passed as non-critical.
            Assert.True(extensions.GetExtension(X509Extensions.KeyUsage).IsCritical);
            Assert.Equal(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment,
                KeyUsage.GetInstance(extensions.GetExtension(X509Extensions.KeyUsage).GetParsedValue()).IntValue);
            // A subject alternative name is added from the name's e-mail, even though no such
            // extension was passed in.
            Assert.Contains("ivan@example.org", GeneralNames.GetInstance(extensions.GetExtension(X509Extensions.SubjectAlternativeName).GetParsedValue()).ToString());
            // The extension under this OID holds INTEGER 1, the IdentificationKind set on dn.
            Assert.Equal(1, DerInteger.GetInstance(extensions.GetExtension(new DerObjectIdentifier("1.2.643.100.114")).GetParsedValue()).Value.IntValue);
            Assert.NotNull(extensions.GetExtension(X509Extensions.ExtendedKeyUsage));

            var san = new CertificateExtension(X509Extensions.SubjectAlternativeName, new GeneralNames(new GeneralName(GeneralName.Rfc822Name, "other@example.org")), false);
            // Second request: no key usage, an explicit subject alternative name, no attribute
            // pairs, and PEM output.
            var pem = Encoding.UTF8.GetString(token.CreateCertificateRequest(dn, null, pair, new[] { san }, new string[0], true));
            Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----", pem);
            // Drops the BEGIN and END lines and joins the remaining base64 lines into DER.
            var der = Convert.FromBase64String(string.Concat(pem.Split('\n').Where(l => !l.StartsWith("-----"))));
            // With an empty pair array, the extension request is the only attribute, so Single
            // holds.
            extensions = X509Extensions.GetInstance(new Pkcs10CertificationRequest(der).GetCertificationRequestInfo().Attributes.ToArray()
                .Select(AttributePkcs.GetInstance).Single().AttrValues[0]);
            // An explicit subject alternative name replaces the one derived from the e-mail.
            Assert.DoesNotContain("ivan@", GeneralNames.GetInstance(extensions.GetExtension(X509Extensions.SubjectAlternativeName).GetParsedValue()).ToString());
            Assert.Null(extensions.GetExtension(X509Extensions.KeyUsage));

            // A null name is refused with ArgumentNullException; a name with only CommonName set
            // is refused with ArgumentException.
            Assert.Throws<ArgumentNullException>(() => token.CreateCertificateRequest(null, null, pair, null, new string[0], false));
            Assert.Throws<ArgumentException>(() => token.CreateCertificateRequest(new DistinguishedName { CommonName = "x" }, null, pair, null, new string[0], false));
        }

        [Fact]
        public void Pkcs7SignAttachedAndDetached()
        {
            X509Certificate certificate;
            var token = WithCertificate(out certificate);
            // Mode 0 yields an attached signature, which Verify checks with null data; mode 1 on
            // the later line yields a detached one, which needs Document supplied.
            var attached = token.Pkcs7Sign(Document, token.CertificateObjects.Single(), 0);
            Verify(attached, null, certificate);
            // The signer certificate embedded in the signature equals the issued one, so the token
            // includes its certificate.
            Assert.Equal(certificate, Pkcs7Helper.GetSignersCertificates(attached).Single());
            Verify(token.Pkcs7Sign(Document, token.CertificateObjects.Single(), 1), Document, certificate);
        }

        [Fact]
        public void Pkcs7FastSignSignsEachDocument()
        {
            X509Certificate certificate;
            var token = WithCertificate(out certificate);
            var documents = new List<byte[]> { new byte[] { 1 }, new byte[] { 2, 2 }, Document };
            // One signature per document in input order, which the indexed loop depends on.
            var signatures = token.Pkcs7FastSign(documents, token.CertificateObjects.Single(), 1).ToList();
            Assert.Equal(3, signatures.Count);
            for (var i = 0; i < 3; i++)
                Verify(signatures[i], documents[i], certificate);
            // The first signature fails against the second document, so each signature covers only
            // its own document.
            Assert.Throws<CmsException>(() => Verify(signatures[0], documents[1], certificate));
        }

        [Fact]
        public void FastSignInfoAttributeEncodeDecode()
        {
            var info = new FastSignInfoAttribute { InitCbParameter = new IntPtr(0x1234), FinishCbParameter = new IntPtr(0x5678) };
            // Callback parameters alone leave IsAssigned false; it turns true only after both
            // callbacks are attached.
            Assert.False(info.IsAssigned);
            // The callback has out parameters, so the lambda must type every parameter explicitly.
            info.InitCb += (IntPtr p, ulong i, out IntPtr data, out ulong len) => { data = IntPtr.Zero; len = 0; return 0; };
            info.FinishCb += (p, i, signature, len) => 0;
            Assert.True(info.IsAssigned);
            var copy = new FastSignInfoAttribute();
            // Encode followed by Decode on a new instance restores the same text form and the
            // finish callback parameter.
            copy.Decode(info.Encode());
            Assert.Equal(info.ToString(), copy.ToString());
            Assert.Equal(new IntPtr(0x5678), copy.FinishCbParameter);
            // An empty instance still prints the FinishCb label, with nothing after it.
            Assert.Contains("FinishCb= ", new FastSignInfoAttribute().ToString());
        }

        [Fact]
        public void Pkcs7VerifyEx()
        {
            X509Certificate certificate;
            var token = WithCertificate(out certificate);
            var signature = token.Pkcs7Sign(Document, token.CertificateObjects.Single(), 1);
            // A null CRL folder skips the revocation check, and a valid detached signature passes.
            token.SolrodorPkcs7VerifyEx(signature, Document, null);
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // A missing folder raises DirectoryNotFoundException; an existing folder with no CRL
            // raises FileNotFoundException.
            Assert.Throws<DirectoryNotFoundException>(() => token.SolrodorPkcs7VerifyEx(signature, Document, folder));
            Directory.CreateDirectory(folder);
            Assert.Throws<FileNotFoundException>(() => token.SolrodorPkcs7VerifyEx(signature, Document, folder));
            // This CRL revokes only serial + 1, so the signer is not listed and verification
            // passes.
            File.WriteAllBytes(Path.Combine(folder, "other.crl"), Certificates.Crl(certificate.SerialNumber.Add(BigInteger.One)));
            token.SolrodorPkcs7VerifyEx(signature, Document, folder);
            // Content that does not match the signature makes the check throw TokenException.
            Assert.Throws<TokenException>(() => token.SolrodorPkcs7VerifyEx(signature, new byte[] { 1 }, null));
            // With both CRL files in the folder, the one revoking the signer's serial makes
            // verification fail.
            File.WriteAllBytes(Path.Combine(folder, "revoked.crl"), Certificates.Crl(certificate.SerialNumber));
            Assert.Throws<TokenException>(() => token.SolrodorPkcs7VerifyEx(signature, Document, folder));
        }

        [Fact]
        public void ImportP12Certificates()
        {
            // The key pair is made in BouncyCastle rather than on the token, and the PKCS#12 file
            // is protected by the password "secret".
            var keys = Certificates.RsaKeys();
            var certificate = Certificates.Issue(keys.Public, "p12", DateTime.UtcNow.AddDays(100));
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("p12", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            var file = Path.GetTempFileName();
            using (var stream = File.Create(file))
                store.Save(stream, "secret".ToCharArray(), new SecureRandom());

            var token = TestToken.LoggedIn();
            // A wrong password throws TokenException.
            Assert.Throws<TokenException>(() => token.ImportP12Certificates(file, "wrong"));
            token.ImportP12Certificates(file, "secret");
            // Reloads the object lists so that the imported certificate and private key show up.
            token.RefreshKeysAndCertificates();
            var imported = token.CertificateObjects.Single();
            Assert.Equal(certificate.GetEncoded(), imported.Value.Value);
            var key = (PrivateKey)token.KeyObjects.Single(k => k is PrivateKey);
            // The imported private key shares its Id with the certificate, linking the two.
            Assert.Equal(imported.Id.Value, key.Id.Value);
            var hash = DigestUtilities.CalculateDigest("SHA-256", Document);
            var verifier = SignerUtilities.GetSigner("SHA256WITHRSA");
            verifier.Init(false, certificate.GetPublicKey());
            verifier.BlockUpdate(Document, 0, Document.Length);
            // SignHash is passed a DER DigestInfo (SHA-256 OID, NULL parameters, hash), so the
            // token's PKCS#1 output matches what a standard SHA256WITHRSA verifier expects.
            var digestInfo = new DigestInfo(new AlgorithmIdentifier(Org.BouncyCastle.Asn1.Nist.NistObjectIdentifiers.IdSha256, DerNull.Instance), hash);
            Assert.True(verifier.VerifySignature(token.SignHash(digestInfo.GetDerEncoded(), key)));
        }
    }
}
