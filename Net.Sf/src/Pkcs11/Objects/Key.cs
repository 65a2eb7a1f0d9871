/*
 * The key class tree: Key adds CKA_ID and a CKA_KEY_TYPE already set by the constructor, PublicKey
 * and PrivateKey fix the object class, and the RSA classes fix CKK_RSA.
 */
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11.Objects
{
  public abstract class Key : P11Object
  {
    protected Key(CKO objectClass, CKK keyType) : base(objectClass)
    {
      Id = new ByteArrayAttribute(CKA.ID);
      KeyType = new KeyTypeAttribute(keyType);
    }

    public ByteArrayAttribute Id { get; private set; }

    public KeyTypeAttribute KeyType { get; private set; }
  }

  public abstract class PublicKey : Key
  {
    protected PublicKey(CKK keyType) : base(CKO.PUBLIC_KEY, keyType) { }
  }

  public abstract class PrivateKey : Key
  {
    protected PrivateKey(CKK keyType) : base(CKO.PRIVATE_KEY, keyType) { }
  }

  public class RSAPublicKey : PublicKey
  {
    public RSAPublicKey() : base(CKK.RSA)
    {
      // Both start unassigned and are sent only once the caller sets them; reading the key from
      // the token fills whichever values the token returns.
      ModulusBits = new UIntAttribute(CKA.MODULUS_BITS);
      Modulus = new ByteArrayAttribute(CKA.MODULUS);
    }

    public UIntAttribute ModulusBits { get; private set; }

    public ByteArrayAttribute Modulus { get; private set; }
  }

  public class RSAPrivateKey : PrivateKey
  {
    public RSAPrivateKey() : base(CKK.RSA) { }
  }
}
