/*
 * Holds a 32-bit value but always encodes 8 bytes in machine order; on a little-endian machine
 * 0x1201 becomes 01 12 00 00 00 00 00 00.
 */
using System;
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11.Objects
{
  /// <summary>
  /// A CK_ULONG attribute: 8 bytes in machine order on 64-bit Linux.
  /// </summary>
  public class UIntAttribute : P11Attribute
  {
    private uint value;

    public UIntAttribute(CKA type) : base((uint)type) { }

    public UIntAttribute(CK_ATTRIBUTE ckAttr) : base(ckAttr) { }

    public uint Value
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
      return BitConverter.GetBytes((ulong)value);
    }

    public override void Decode(byte[] val)
    {
      // Values of 8 bytes or more keep their low 32 bits; shorter ones are read as 4 bytes.
      value = val.Length >= 8 ? (uint)BitConverter.ToUInt64(val, 0) : BitConverter.ToUInt32(val, 0);
    }

    protected override P11Attribute GetCkLoadedCopy()
    {
      return new P11AttributeCreator<UIntAttribute>(CK_ATTRIBUTE).Create();
    }
  }
}
