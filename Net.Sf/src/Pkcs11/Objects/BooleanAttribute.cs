/*
 * A CK_BBOOL attribute kept as a bool: it encodes to one byte, 1 for true and 0 for false, and
 * decodes any non-zero first byte as true.
 */
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11.Objects
{
  public class BooleanAttribute : P11Attribute
  {
    private bool value;

    public BooleanAttribute(CKA type) : base((uint)type) { }

    public BooleanAttribute(CK_ATTRIBUTE ckAttr) : base(ckAttr) { }

    public bool Value
    {
      get { return value; }
      set
      {
        this.value = value;
        IsAssigned = true;
      }
    }

    public override byte[] Encode()
    {
      return new[] { (byte)(value ? 1 : 0) };
    }

    public override void Decode(byte[] val)
    {
      // An empty value decodes to false.
      value = val.Length > 0 && val[0] != 0;
    }

    protected override P11Attribute GetCkLoadedCopy()
    {
      return new P11AttributeCreator<BooleanAttribute>(CK_ATTRIBUTE).Create();
    }
  }
}
