/*
 * One attribute of a token object. Each kind encodes its value to the bytes that the library takes and
 * decodes them back. CK_ATTRIBUTE hands the encoded value to the library in native memory that this
 * attribute owns until its next encoding or its disposal.
 */
using System;
using System.Runtime.InteropServices;
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11.Objects
{
  public abstract class P11Attribute : IDisposable
  {
    private readonly uint type;
    private IntPtr buffer = IntPtr.Zero;

    protected P11Attribute(uint type)
    {
      this.type = type;
    }

    protected P11Attribute(CK_ATTRIBUTE ckAttr)
      : this((uint)ckAttr.type)
    {
      if (ckAttr.pValue != IntPtr.Zero && ckAttr.ulValueLen != ulong.MaxValue)
      {
        var value = new byte[ckAttr.ulValueLen];
        Marshal.Copy(ckAttr.pValue, value, 0, value.Length);
        Load(value);
      }
    }

    ~P11Attribute()
    {
      Free();
    }

    public CKA CKA
    {
      get { return (CKA)type; }
    }

    public bool IsAssigned { get; protected set; }

    /// The attribute as the library takes it, its value encoded into native memory.
    public CK_ATTRIBUTE CK_ATTRIBUTE
    {
      get
      {
        Free();
        var value = Encode() ?? new byte[0];
        buffer = Marshal.AllocHGlobal(Math.Max(value.Length, 1));
        Marshal.Copy(value, 0, buffer, value.Length);
        return new CK_ATTRIBUTE { type = type, pValue = buffer, ulValueLen = (ulong)value.Length };
      }
    }

    public abstract byte[] Encode();

    public abstract void Decode(byte[] val);

    /// A new attribute of the same kind, decoded from this one's CK_ATTRIBUTE.
    protected abstract P11Attribute GetCkLoadedCopy();

    /// Takes a value read from the token.
    internal void Load(byte[] value)
    {
      Decode(value);
      IsAssigned = true;
    }

    public void Dispose()
    {
      Free();
      GC.SuppressFinalize(this);
    }

    private void Free()
    {
      if (buffer != IntPtr.Zero)
        Marshal.FreeHGlobal(buffer);
      buffer = IntPtr.Zero;
    }
  }
}
