/*
 * Holds the text as chars and converts at the boundary: Encode turns them into UTF-8 bytes and
 * Decode turns bytes back, so the two UTF-8 bytes of é become a single char.
 */
using System.Text;
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11.Objects
{
  /// <summary>
  /// A text attribute (label, application), UTF-8 on the token.
  /// </summary>
  public class CharArrayAttribute : P11Attribute
  {
    private char[] value;

    public CharArrayAttribute(CKA type) : base((uint)type) { }

    public CharArrayAttribute(CK_ATTRIBUTE ckAttr) : base(ckAttr) { }

    public char[] Value
    {
      get { return value; }
      set
      {
        this.value = value;
        // Setting null unassigns the attribute, and Encode then yields null, which P11Attribute
        // would send as an empty value.
        IsAssigned = value != null;
      }
    }

    public string StringValue
    {
      get { return value == null ? null : new string(value); }
    }

    public override byte[] Encode()
    {
      return value == null ? null : Encoding.UTF8.GetBytes(value);
    }

    public override void Decode(byte[] val)
    {
      value = Encoding.UTF8.GetChars(val);
    }

    protected override P11Attribute GetCkLoadedCopy()
    {
      return new P11AttributeCreator<CharArrayAttribute>(CK_ATTRIBUTE).Create();
    }
  }
}
