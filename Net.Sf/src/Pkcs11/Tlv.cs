/*
 * Parses BER-style tag-length-value data into a list of Tlv objects, recursing into the value of
 * every constructed tag to fill Children.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Net.Sf.Pkcs11
{
  public class Tlv
  {
    public byte[] Tag { get; set; }
    public string TagString { get { return ToString(); } }
    public uint Length { get; set; }
    public byte[] Value { get; set; }

    public Tlv[] Children { get; set; }

    public static Tlv[] Parse(byte[] rawData)
    {
      var i = 0;
      var tlvs = new List<Tlv>();
      while (i < rawData.Length)
      {
        var tlv = new Tlv();

        var tag = rawData[i];

        var isContainer = (tag & 0x20) == 0x20;

        var tagLen = 1;
        // When the low five bits are all set, following bytes with the high bit set continue the
        // tag and the first byte without it ends the tag, so 9F 36 gives a two-byte tag.
        if ((tag & 0x1F) == 0x1F)
        {
          while ((rawData[i + tagLen] & 0x80) == 0x80)
          {
            tagLen++;
          }
          tagLen++;
        }

        tlv.Tag = new byte[tagLen];
        Buffer.BlockCopy(rawData, i, tlv.Tag, 0, tagLen);
        i += tagLen;

        var length = rawData[i];
        // Long form: the low seven bits give how many big-endian length bytes follow, and only 1,
        // 2 or 4 are accepted, so 82 01 00 means 256.
        if ((length & 0x80) == 0x80)
        {
          var lenBytesCount = (byte)(length & 0x7F);
          i++;
          switch (lenBytesCount)
          {
            case 1:
              tlv.Length = rawData[i];
              break;
            case 2:
              tlv.Length = BitConverter.ToUInt16(rawData.SubArray(i, 2).Reverse().ToArray(), 0);
              break;
            case 4:
              tlv.Length = BitConverter.ToUInt32(rawData.SubArray(i, 4).Reverse().ToArray(), 0);
              break;
            default:
              throw new Exception("TLV length not supported: " + lenBytesCount);
          }
          i += lenBytesCount;
        }
        else
        {
          tlv.Length = length & 0x7Fu;
          i++;
        }
        // A length that reaches past the end of rawData throws before any bytes are copied.
        if (tlv.Length > (uint)(rawData.Length - i))
        {
          throw new Exception("TLV length exceeds available data: " + tlv.Length);
        }
        tlv.Value = rawData.SubArray(i, (int)tlv.Length);
        i += (int)tlv.Length;
        // Bit 0x20 of the first tag byte marks a constructed tag whose value is itself parsed as
        // TLV data.
        if (isContainer)
        {
          tlv.Children = Parse(tlv.Value);
        }

        tlvs.Add(tlv);
      }

      return tlvs.ToArray();
    }

    public override string ToString()
    {
      return BitConverter.ToString(Tag).Replace("-", string.Empty);
    }
  }
}
