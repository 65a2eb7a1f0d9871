/*
 * Secret key classes: SecretKey declares the attributes they share, each unassigned until set or
 * read, and each subclass only fixes its CKK, with GostSecretKey adding CKA_GOST28147_PARAMS.
 */
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11.Objects
{
  public abstract class SecretKey : Key
  {
    /// <summary>
    /// Everything but CKA_CLASS and CKA_KEY_TYPE starts unassigned, so a template for GenerateKey
    /// or StoreKey carries just the flags and value the caller sets.
    /// </summary>
    protected SecretKey(CKK keyType) : base(CKO.SECRET_KEY, keyType)
    {
      // Filled on load only when the token returns a value for it; otherwise it stays unassigned.
      Value = new ByteArrayAttribute(CKA.VALUE);
      ValueLen = new UIntAttribute(CKA.VALUE_LEN);
      Encrypt = new BooleanAttribute(CKA.ENCRYPT);
      Decrypt = new BooleanAttribute(CKA.DECRYPT);
      Sensitive = new BooleanAttribute(CKA.SENSITIVE);
      Extractable = new BooleanAttribute(CKA.EXTRACTABLE);
      Wrap = new BooleanAttribute(CKA.WRAP);
      Unwrap = new BooleanAttribute(CKA.UNWRAP);
      Derive = new BooleanAttribute(CKA.DERIVE);
    }

    public ByteArrayAttribute Value { get; private set; }

    public UIntAttribute ValueLen { get; private set; }

    public BooleanAttribute Encrypt { get; private set; }

    public BooleanAttribute Decrypt { get; private set; }

    public BooleanAttribute Sensitive { get; private set; }

    public BooleanAttribute Extractable { get; private set; }

    public BooleanAttribute Wrap { get; private set; }

    public BooleanAttribute Unwrap { get; private set; }

    public BooleanAttribute Derive { get; private set; }
  }

  public class DesSecretKey : SecretKey
  {
    public DesSecretKey() : base(CKK.DES) { }
  }

  public class Des2SecretKey : SecretKey
  {
    public Des2SecretKey() : base(CKK.DES2) { }
  }

  public class Des3SecretKey : SecretKey
  {
    public Des3SecretKey() : base(CKK.DES3) { }
  }

  public class AesSecretKey : SecretKey
  {
    public AesSecretKey() : base(CKK.AES) { }
  }

  public class GostSecretKey : SecretKey
  {
    public GostSecretKey() : base(CKK.GOST28147)
    {
      // Set after the base constructor runs, and found by the same reflection, so it is read and
      // sent together with the common attributes.
      Params = new ByteArrayAttribute(CKA.GOST28147_PARAMS);
    }

    public ByteArrayAttribute Params { get; private set; }
  }
}
