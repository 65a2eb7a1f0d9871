/*
 * An attribute whose value is raw bytes, handed to and from the library as they are, with no copy
 * made on either side.
 */
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11.Objects
{
  public class ByteArrayAttribute : P11Attribute
  {
    private byte[] value;

    public ByteArrayAttribute(CKA type) : base((uint)type) { }

    public ByteArrayAttribute(CK_ATTRIBUTE ckAttr) : base(ckAttr) { }

    public byte[] Value
    {
      get { return value; }
      set
      {
        this.value = value;
        // Setting null clears IsAssigned, so the attribute drops out of templates and out of the
        // changed-attribute list.
        IsAssigned = value != null;
      }
    }

    public override byte[] Encode()
    {
      return value;
    }

    public override void Decode(byte[] val)
    {
      value = val;
    }

    protected override P11Attribute GetCkLoadedCopy()
    {
      return new P11AttributeCreator<ByteArrayAttribute>(CK_ATTRIBUTE).Create();
    }
  }
}
