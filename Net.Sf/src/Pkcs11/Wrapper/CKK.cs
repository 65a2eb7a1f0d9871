/*
 * Key type codes, as uint; GOST3410_512 lies in the vendor-defined range from 0x80000000.
 */
namespace Net.Sf.Pkcs11.Wrapper
{
    /// <summary>
    /// PKCS#11 key types.
    /// </summary>
    public enum CKK : uint
    {
        RSA = 0x0,
        EC = 0x3,
        DES = 0x13,
        DES2 = 0x14,
        DES3 = 0x15,
        AES = 0x1F,
        GOST3410 = 0x30,
        GOST28147 = 0x32,
        GOST3410_512 = 0xD4321003
    }
}
