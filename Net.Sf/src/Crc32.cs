/*
 * Computes the table-driven CRC-32 of a byte array. The static constructor fills a 256-entry
 * lookup table once, and each input byte then updates the register through one table lookup.
 */
using System;

namespace Net.Sf
{
  public static class Crc32
  {
    public static uint ComputeChecksum(byte[] bytes)
    {
      var crc = 0xffffffff;
      for (int i = 0; i < bytes.Length; ++i)
      {
        byte index = (byte)((crc & 0xff) ^ bytes[i]);
        crc = (crc >> 8) ^ table[index];
      }
      // The register starts at all ones and is inverted at the end; ComputeChecksumBytes returns
      // this value in BitConverter's machine byte order.
      return ~crc;
    }

    public static byte[] ComputeChecksumBytes(byte[] bytes)
    {
      return BitConverter.GetBytes(ComputeChecksum(bytes));
    }

    private static uint[] table; // Lookup table

    static Crc32()
    {
      const uint CRC32_POLYNOMIAL = 0xEDB88320; // Reversed IEEE 802.3 polynomial
      table = new uint[256];
      uint temp = 0;
      for (uint i = 0; i < table.Length; ++i)
      {
        temp = i;
        for (int j = 8; j > 0; --j)
        {
          if ((temp & 1) == 1)
          {
            temp = (temp >> 1) ^ CRC32_POLYNOMIAL;
          }
          else
          {
            temp >>= 1;
          }
        }
        table[i] = temp;
      }
    }
  }
}
