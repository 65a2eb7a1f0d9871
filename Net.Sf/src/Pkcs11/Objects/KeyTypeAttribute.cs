/*
 * Presents CKA_KEY_TYPE as a CKK; the setter goes through UIntAttribute.Value, so a key type given
 * to the constructor marks the attribute assigned.
 */
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11.Objects
{
  /// <summary>
  /// CKA_KEY_TYPE.
  /// </summary>
  public class KeyTypeAttribute : UIntAttribute
  {
    public KeyTypeAttribute(CKK keyType)
      : base(CKA.KEY_TYPE)
    {
      KeyType = keyType;
    }

    public KeyTypeAttribute(CK_ATTRIBUTE ckAttr) : base(ckAttr) { }

    public CKK KeyType
    {
      get { return (CKK)Value; }
      set { Value = (uint)value; }
    }

    protected override P11Attribute GetCkLoadedCopy()
    {
      return new P11AttributeCreator<KeyTypeAttribute>(CK_ATTRIBUTE).Create();
    }
  }
}
