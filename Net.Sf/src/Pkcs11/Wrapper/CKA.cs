/*
 * Attribute type codes as uint, cast to ulong when placed in CK_ATTRIBUTE.type for native calls.
 */
namespace Net.Sf.Pkcs11.Wrapper
{
    /// <summary>
    /// PKCS#11 attribute types.
    /// </summary>
    public enum CKA : uint
    {
        CLASS = 0x0,
        TOKEN = 0x1,
        PRIVATE = 0x2,
        LABEL = 0x3,
        APPLICATION = 0x10,
        VALUE = 0x11,
        CERTIFICATE_TYPE = 0x80,
        ISSUER = 0x81,
        SERIAL_NUMBER = 0x82,
        TRUSTED = 0x86,
        CERTIFICATE_CATEGORY = 0x87,
        KEY_TYPE = 0x100,
        SUBJECT = 0x101,
        ID = 0x102,
        SENSITIVE = 0x103,
        ENCRYPT = 0x104,
        DECRYPT = 0x105,
        WRAP = 0x106,
        UNWRAP = 0x107,
        DERIVE = 0x10C,
        MODULUS = 0x120,
        MODULUS_BITS = 0x121,
        VALUE_LEN = 0x161,
        EXTRACTABLE = 0x162,
        MODIFIABLE = 0x170,
        EC_POINT = 0x181,
        GOSTR3410_PARAMS = 0x250,
        GOSTR3411_PARAMS = 0x251,
        GOST28147_PARAMS = 0x252,
        /// <summary>
        /// At or above 0x80000000, the PKCS#11 vendor-defined range; CKM has a member with the same
        /// number, which is allowed because attribute and mechanism codes are separate spaces.
        /// </summary>
        SOLRODOR_PKCS7_FAST_SIGN_INFO = 0x80001001
    }
}
