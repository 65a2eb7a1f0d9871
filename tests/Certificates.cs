/*
 * Builds test keys, certificates and CRLs with BouncyCastle, all signed by one RSA key pair
 * created once per process under the issuer name CN=Test CA. Issue assembles a version 3 TBS
 * certificate, signs its DER bytes through the signature factory's calculator and wraps the TBS,
 * the algorithm identifier and the signature into a certificate. Crl signs with the same private
 * key, so certificates and CRLs made here share one issuer. RsaPublic rebuilds a BouncyCastle
 * public key from a token key pair's modulus.
 */
using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Security.Tests
{
    /// Certificates for the tests, issued by a throw-away RSA key.
    static class Certificates
    {
        /// <summary>
        /// Static initialisers run in textual order, so random must stay above issuer: RsaKeys
        /// reads random while issuer is being initialised.
        /// </summary>
        static readonly SecureRandom random = new SecureRandom();
        static readonly AsymmetricCipherKeyPair issuer = RsaKeys();

        public static AsymmetricCipherKeyPair RsaKeys()
        {
            var g = new RsaKeyPairGenerator();
            g.Init(new KeyGenerationParameters(random, 1024));
            return g.GenerateKeyPair();
        }

        public static RsaKeyParameters RsaPublic(Net.Sf.Pkcs11.KeyPair pair)
        {
            // Only the modulus comes from the token's public key object, read as a positive
            // big-endian number because of the sign argument 1; the public exponent is fixed at
            // 65537.
            return new RsaKeyParameters(false, new BigInteger(1, ((Net.Sf.Pkcs11.Objects.RSAPublicKey)pair.PublicKey).Modulus.Value), BigInteger.ValueOf(65537));
        }

        /// A CRL of the test CA that revokes the given serial numbers.
        public static byte[] Crl(params BigInteger[] revoked)
        {
            var g = new X509V2CrlGenerator();
            g.SetIssuerDN(new X509Name("CN=Test CA"));
            // thisUpdate is set a day back, so the CRL is already in effect when it is checked.
            g.SetThisUpdate(DateTime.UtcNow.AddDays(-1));
            g.SetNextUpdate(DateTime.UtcNow.AddDays(10));
            // Each serial gets an entry dated a day back with reason keyCompromise; with no
            // serials the result is a signed CRL that has no entries.
            foreach (var serial in revoked)
                g.AddCrlEntry(serial, DateTime.UtcNow.AddDays(-1), CrlReason.KeyCompromise);
            return g.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuer.Private)).GetEncoded();
        }

        public static X509Certificate Issue(AsymmetricKeyParameter publicKey, string cn, DateTime notAfter, X509Extensions extensions = null)
        {
            return Issue(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey), cn, notAfter, extensions);
        }

        public static X509Certificate Issue(SubjectPublicKeyInfo publicKey, string cn, DateTime notAfter, X509Extensions extensions = null)
        {
            var tbs = new V3TbsCertificateGenerator();
            // The serial is drawn from 1 up to int.MaxValue - 1, so two issued certificates rarely
            // share one.
            tbs.SetSerialNumber(new DerInteger(BigInteger.ValueOf(random.Next(1, int.MaxValue))));
            tbs.SetIssuer(new X509Name("CN=Test CA"));
            tbs.SetSubject(new X509Name("CN=" + cn + ",E=" + cn + "@example.org"));
            tbs.SetStartDate(new Time(DateTime.UtcNow.AddDays(-1)));
            tbs.SetEndDate(new Time(notAfter));
            tbs.SetSubjectPublicKeyInfo(publicKey);
            if (extensions != null)
                tbs.SetExtensions(extensions);
            var signer = new Asn1SignatureFactory("SHA256WITHRSA", issuer.Private);
            // The algorithm identifier is part of the signed TBS bytes, so it is set before
            // GenerateTbsCertificate and then repeated outside the TBS when the certificate is
            // assembled.
            tbs.SetSignature((AlgorithmIdentifier)signer.AlgorithmDetails);
            var tbsCert = tbs.GenerateTbsCertificate();
            var calculator = signer.CreateCalculator();
            var bytes = tbsCert.GetDerEncoded();
            calculator.Stream.Write(bytes, 0, bytes.Length);
            // Closing the stream ends the input before GetResult collects the signature.
            calculator.Stream.Close();
            var signature = ((IBlockResult)calculator.GetResult()).Collect();
            return new X509Certificate(new X509CertificateStructure(tbsCert, (AlgorithmIdentifier)signer.AlgorithmDetails, new DerBitString(signature)));
        }
    }
}
