using Net.Sf.Pkcs11.Wrapper;
using Org.BouncyCastle.Asn1;

namespace Net.Sf.Pkcs11.Objects
{
  public class GostPublicKey : PublicKey
  {
    public GostPublicKey() : base(CKK.GOST3410)
    {
      Params = new ByteArrayAttribute(CKA.GOSTR3410_PARAMS);
      HashParams = new ByteArrayAttribute(CKA.GOSTR3411_PARAMS);
      Value = new ByteArrayAttribute(CKA.VALUE);
    }

    public ByteArrayAttribute Params { get; private set; }

    public ByteArrayAttribute HashParams { get; private set; }

    public ByteArrayAttribute Value { get; private set; }
  }

  public class GostPrivateKey : PrivateKey
  {
    public GostPrivateKey() : base(CKK.GOST3410)
    {
      Params = new ByteArrayAttribute(CKA.GOSTR3410_PARAMS);
    }

    public ByteArrayAttribute Params { get; private set; }
  }

  /// <summary>
  /// An EC (CKK_EC) public key.
  /// </summary>
  public class GostEcDsaPublicKey : PublicKey
  {
    private readonly ByteArrayAttribute ecPoint_ = new ByteArrayAttribute(CKA.EC_POINT);

    public GostEcDsaPublicKey() : base(CKK.EC) { }

    /// The EC point's bytes, taken out of the DER OCTET STRING of CKA_EC_POINT.
    public byte[] ValueBytes
    {
      get { return ecPoint_.Value == null ? null : Asn1OctetString.GetInstance(ecPoint_.Value).GetOctets(); }
    }
  }

  /// <summary>
  /// An EC (CKK_EC) private key.
  /// </summary>
  public class GostEcDsaPrivateKey : PrivateKey
  {
    public GostEcDsaPrivateKey() : base(CKK.EC) { }
  }
}
