/*
 * Extension and static helpers for the token code: conversions between bytes and hex, decimal or
 * Base64 text, array slicing, left padding, and copying SecureString contents into plain byte
 * arrays. The SecureString helpers read characters from an unmanaged copy and zero that copy in a
 * finally block, whatever happens while reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;

namespace Net.Sf.Pkcs11
{
  /// <summary>
  /// Различные служебные методы.
  /// </summary>
  public static class Utils
  {
    /// <summary>
    /// Converts an array of bytes to a hexadecimal string.
    /// </summary>
    /// <param name="array">An array of bytes to convert.</param>
    /// <returns>A string containing the result of the conversion.</returns>
    public static string ToHexString(this byte[] array)
    {
      // BitConverter writes bytes as hyphen-separated uppercase pairs, so removing the hyphens
      // gives, for example, "0A1B" for { 0x0A, 0x1B }.
      return BitConverter.ToString(array).Replace("-", string.Empty);
    }

    /// <summary>
    /// Converts an array of bytes to a decimal string.
    /// </summary>
    /// <param name="array">An array of bytes to convert.</param>
    /// <returns>A string containing the result of the conversion.</returns>
    public static string ToDecString(this byte[] array)
    {
      // The bytes are read as an Int64 in machine byte order, which is little-endian on Windows
      // x86, so the array must hold at most eight bytes; { 0x01, 0x02 } gives 513.
      var bytes = new byte[8];
      Buffer.BlockCopy(array, 0, bytes, 0, array.Length);
      return BitConverter.ToInt64(bytes, 0).ToString();
    }

    /// <summary>
    /// Converts an hexadecimal string to array of bytes.
    /// </summary>
    /// <param name="hex">An hexadecimal string to convert.</param>
    /// <returns>An array of bytes.</returns>
    public static byte[] StringToByteArray(string hex)
    {
      // Surrounding whitespace and all spaces and hyphens are removed first, so "0a-1b" becomes
      // "0A1B" and then { 0x0A, 0x1B }.
      var preparedHex = hex.Trim().ToUpper().Replace(" ", string.Empty).Replace("-", string.Empty);

      if (preparedHex.Length % 2 != 0)
      {
        throw new ArgumentException(string.Format("Hex string cannot have an odd number of digits: {0}", preparedHex));
      }

      // Each even index starts one two-digit pair; Convert.ToByte throws FormatException on a
      // non-hex digit.
      return Enumerable.Range(0, preparedHex.Length)
        .Where(x => x % 2 == 0)
        .Select(x => Convert.ToByte(preparedHex.Substring(x, 2), 16))
        .ToArray();
    }

    /// <summary>
    /// Returns the subsequence with the specified index and length from the specified byte array.
    /// </summary>
    /// <param name="data">An array of bytes.</param>
    /// <param name="index">Start index.</param>
    /// <param name="length">Length.</param>
    /// <returns></returns>
    public static byte[] SubArray(this byte[] data, int index, int length)
    {
      return data.SubArray<byte>(index, length);
    }

    /// <summary>
    /// Returns the subsequence with the specified index and length from the specified array.
    /// </summary>
    /// <typeparam name="T">Type of array members.</typeparam>
    /// <param name="data">An array which members will be used to copy a subsequence from.</param>
    /// <param name="index">Start index.</param>
    /// <param name="length">Length.</param>
    /// <returns>Subsequence with specified index and length.</returns>
    public static T[] SubArray<T>(this T[] data, int index, int length)
    {
      // Array.Copy throws when index plus length reaches past the end of data.
      T[] result = new T[length];

      Array.Copy(data, index, result, 0, length);
      return result;
    }

    /// <summary>
    /// Decodes a Base64 string to the set of bytes.
    /// </summary>
    /// <param name="base64data"> Base64 string to be decoded. </param>
    /// <returns> Decoded set of bytes. </returns>
    public static byte[] DecodeBase64(string base64data)
    {
      // All whitespace is removed before decoding, including line breaks in wrapped Base64.
      base64data = Regex.Replace(base64data, @"\s+", string.Empty);
      return Convert.FromBase64String(base64data);
    }

    /// <summary>
    /// Tries to get an array of 2 bytes for each character in secure string.
    /// </summary>
    public static byte[] GetBytesUnicode(this SecureString secureString)
    {
      // The BSTR holds UTF-16 characters, so reading twice the character count gives two
      // little-endian bytes per character.
      var val = Marshal.SecureStringToBSTR(secureString);
      var byteList = new List<byte>(secureString.Length * 2);
      try
      {
        for (int i = 0; i < (secureString.Length * 2); i++)
        {
          byteList.Add(Marshal.ReadByte(val, i));
        }
      }
      finally
      {
        Marshal.ZeroFreeBSTR(val);
      }
      var bytes = byteList.ToArray();
      byteList.Clear();

      return bytes;
    }

    /// <summary>
    /// Tries to get an array of 1 bytes for each character in secure string.
    /// </summary>
    public static byte[] GetBytesAnsi(this SecureString secureString)
    {
      // The copy is converted to the system's ANSI code page, and Length bytes are read from it,
      // one per character.
      var val = Marshal.SecureStringToGlobalAllocAnsi(secureString);
      var byteList = new List<byte>(secureString.Length);
      try
      {
        for (int i = 0; i < secureString.Length; i++)
        {
          byteList.Add(Marshal.ReadByte(val, i));
        }
      }
      finally
      {
        Marshal.ZeroFreeGlobalAllocAnsi(val);
      }
      var bytes = byteList.ToArray();
      byteList.Clear();

      return bytes;
    }

    /// <summary>
    /// Tries to get SecureString from string.
    /// </summary>
    /// <param name="source">string with data <see cref="String"/>.</param>
    public static unsafe SecureString GetSecureString(this String source)
    {
      if (source == null)
      {
        throw new ArgumentNullException("source");
      }

      // Pinning the string gives the SecureString constructor a char pointer to copy Length
      // characters from.
      fixed (char* chr = source)
      {
        return new SecureString(chr, source.Length);
      }
    }

    /// <summary>
    /// Left-pads source with zeros to requiredLength, so { 0xAB } with 3 gives { 0x00, 0x00, 0xAB
    /// }. An array that is already that long or longer is returned as the same instance.
    /// </summary>
    public static byte[] AddLeadingZeroes(byte[] source, int requiredLength)
    {
      var len = Buffer.ByteLength(source);
      var zeroCount = (requiredLength - len);
      if (zeroCount <= 0)
      {
        return source;
      }
      var newBuf = new byte[requiredLength];
      Buffer.BlockCopy(source, 0, newBuf, zeroCount, len);
      return newBuf;
    }
  }
}
