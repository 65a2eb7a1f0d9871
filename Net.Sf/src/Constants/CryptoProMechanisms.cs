namespace Net.Sf.Constants
{
    /// <summary>
    /// GOST mechanisms that the PKCS#11 mechanism enum leaves out.
    /// </summary>
    public static class CryptoProMechanisms
    {
        public const uint CKM_GOSTR3410 = 0x1201;
    }
}
