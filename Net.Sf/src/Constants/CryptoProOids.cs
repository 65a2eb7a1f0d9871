using Org.BouncyCastle.Asn1;

namespace Net.Sf.Constants
{
    /// <summary>
    /// Public key algorithm OIDs of GOST R 34.10-2012.
    /// </summary>
    public static class CryptoProOids
    {
        public static readonly DerObjectIdentifier GostR3410x2012_256 = new DerObjectIdentifier("1.2.643.7.1.1.1.1");
        public static readonly DerObjectIdentifier GostR3410x2012_512 = new DerObjectIdentifier("1.2.643.7.1.1.1.2");
    }
}
