/*
 * Mechanism codes; P11Module casts them to ulong for CK_MECHANISM.mechanism and casts the
 * library's mechanism list back into this type.
 */
namespace Net.Sf.Pkcs11.Wrapper
{
    /// <summary>
    /// PKCS#11 mechanisms.
    /// </summary>
    public enum CKM : uint
    {
        RSA_PKCS_KEY_PAIR_GEN = 0x0,
        RSA_PKCS = 0x1,
        DES_KEY_GEN = 0x120,
        DES_ECB = 0x121,
        DES2_KEY_GEN = 0x130,
        DES3_KEY_GEN = 0x131,
        DES3_ECB = 0x132,
        SHA256 = 0x250,
        EC_KEY_PAIR_GEN = 0x1040,
        AES_KEY_GEN = 0x1080,
        AES_ECB = 0x1081,
        GOSTR3410_KEY_PAIR_GEN = 0x1200,
        GOST28147_KEY_GEN = 0x1220,
        /// <summary>
        /// These last three are at or above 0x80000000, the vendor-defined range.
        /// </summary>
        GOSTR3410_512_KEY_PAIR_GEN = 0xD4321005,
        SOLRODOR_PKCS7_SIGN_FAST = 0x80001001,
        GOSTR3410_2001_KEY_PAIR_GEN = 0x80001002
    }
}
