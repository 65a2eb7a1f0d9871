namespace Net.Sf.Pkcs11.Wrapper
{
    /// <summary>
    /// PKCS#11 user types (CKU).
    /// </summary>
    public enum UserType : uint
    {
        SO = 0,
        USER = 1
    }
}
