/*
 * Holds parameter-set OIDs in DER form, built once by BouncyCastle when the class is first used,
 * ready to serve as the value of a CKA_GOST*_PARAMS attribute.
 */
using Org.BouncyCastle.Asn1;

namespace Net.Sf.Pkcs11.Wrapper
{
    /// <summary>
    /// DER-encoded GOST parameter set OIDs, as the CKA_GOST*_PARAMS attributes take them.
    /// </summary>
    public static class PKCS11Constants
    {
        /// <summary>
        /// Each array is the full DER object: tag 0x06, length, then the encoded arcs.
        /// </summary>
        public static readonly byte[] Gost28147_89_CryptoPro_A_ParamSet = new DerObjectIdentifier("1.2.643.2.2.31.1").GetDerEncoded();
        public static readonly byte[] GostR3411_94_CryptoProParamSet = new DerObjectIdentifier("1.2.643.2.2.30.1").GetDerEncoded();
        public static readonly byte[] GostR3411_12_256_ParamSet = new DerObjectIdentifier("1.2.643.7.1.1.2.2").GetDerEncoded();
        public static readonly byte[] GostR3411_12_512_ParamSet = new DerObjectIdentifier("1.2.643.7.1.1.2.3").GetDerEncoded();
    }
}
