namespace Net.Sf.Pkcs11.Wrapper
{
    /// <summary>
    /// PKCS#11 object classes.
    /// </summary>
    public enum CKO : uint
    {
        DATA = 0x0,
        CERTIFICATE = 0x1,
        PUBLIC_KEY = 0x2,
        PRIVATE_KEY = 0x3,
        SECRET_KEY = 0x4
    }
}
