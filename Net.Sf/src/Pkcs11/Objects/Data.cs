using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11.Objects
{
  /// <summary>
  /// A data object. Its value is read only in an authenticated session.
  /// </summary>
  public class Data : P11Object
  {
    protected ByteArrayAttribute value_ = new ByteArrayAttribute(CKA.VALUE);

    public Data() : base(CKO.DATA)
    {
      Application = new CharArrayAttribute(CKA.APPLICATION);
    }

    public CharArrayAttribute Application { get; private set; }

    public ByteArrayAttribute Value
    {
      get { return value_; }
    }

    protected override bool IsReadable(P11Attribute attribute)
    {
      return attribute != value_ || session.IsAuthenticated;
    }
  }
}
