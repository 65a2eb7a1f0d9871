/*
 * Uses the library as a caller does: initialises the first token, makes a certificate request, imports a
 * PKCS#12, signs a file with the imported certificate, verifies the signature and prints the token's history.
 * Arguments: common name, e-mail, PKCS#12 file, its password, file to sign.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Net.Sf;
using Net.Sf.Pkcs11;
using Net.Sf.Pkcs11.Objects;
using Net.Sf.Pkcs11.Wrapper;
using Org.BouncyCastle.Asn1.X509;

namespace TokenExample
{
    static class Program
    {
        static void Main(string[] args)
        {
            var token = new Token(Module.GetInstance().GetSlotList(true)[0]);

            token.SolrodorInitToken("87654321".GetSecureString(), "example", 10, 10, 90);
            Console.WriteLine("Initialised: SO/user tries {0}/{1}", token.Profile.SoPinRc, token.Profile.UserPinRc);

            token.Login("12345678".GetSecureString());
            Console.WriteLine("Logged in: {0}", token.IsUserPinEntered);

            var keyPair = token.GenerateKeyPair(new Mechanism(CKM.RSA_PKCS_KEY_PAIR_GEN), 2048);
            var dn = new DistinguishedName { CommonName = args[0], Email = args[1] };
            var request = token.CreateCertificateRequest(dn, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation),
                keyPair, null, new string[0], true);
            Console.Write(Encoding.UTF8.GetString(request));

            token.ImportP12Certificates(args[2], args[3]);
            token.RefreshAllObjects();
            var certificate = token.CertificateObjects.Single();
            Console.WriteLine("Imported certificate '{0}', {1} keys on the token", certificate.Label.StringValue, token.KeyObjects.Count);

            var data = File.ReadAllBytes(args[4]);
            var signature = token.Pkcs7Sign(data, certificate, 0);
            Console.WriteLine("Signed {0}: {1} bytes of PKCS#7", args[4], signature.Length);
            Console.WriteLine("Signer: {0}", Pkcs7Helper.GetSignersCertificates(signature).Single().SubjectDN);

            token.SolrodorPkcs7VerifyEx(signature, data, null);
            Console.WriteLine("Signature verified");

            foreach (var entry in token.History)
                Console.WriteLine(entry);

            token.Logout();
            Console.WriteLine("Logged out: {0}", !token.IsUserPinEntered);
        }
    }
}
