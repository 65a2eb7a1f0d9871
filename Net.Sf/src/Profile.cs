/*
 * Describes a token model as a serializable profile: its name, compatible models, version, PIN
 * retry counts, the sizes and counts of the files it holds, and two flag bytes. Most values can be
 * set freely. The version, retry counts and key file sizes change only through LoadFromToken,
 * which overwrites them from its arguments and returns the same object for chaining.
 */
using System;

namespace Net.Sf
{
  /// <summary>
  /// Configuration profile of token.
  /// </summary>
  [Serializable]
  public class Profile
  {
    /// <summary>
    /// Name of the token
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// List of compatible token models.
    /// </summary>
    public string[] CompatibleTokenModels { get; set; }
    /// <summary>
    /// Major version of the token.
    /// </summary>
    public byte VersionMajor { get; protected set; }
    /// <summary>
    /// Minor version of the token.
    /// </summary>
    public byte VersionMinor { get; protected set; }
    /// <summary>
    /// Unique token model’s identifier.
    /// </summary>
    public byte Id { get; set; }
    /// <summary>
    /// Number of attempts to verify the administrator’s PIN-code.
    /// </summary>
    public byte SoPinRc { get; protected set; }
    /// <summary>
    /// Number of attempts to verify the user’s PIN-code.
    /// </summary>
    public byte UserPinRc { get; protected set; }
    /// <summary>
    /// Размер файла данных в байтах.
    /// </summary>
    public byte DataFileSize { get; set; }
    /// <summary>
    /// Количество файлов данных.
    /// </summary>
    public byte DataFileCount { get; set; }
    /// <summary>
    /// Размер файла сертификата в байтах.
    /// </summary>
    public byte CertFileSize { get; set; }
    /// <summary>
    /// Количество файлов сертификатов.
    /// </summary>
    public byte CertFileCount { get; set; }
    /// <summary>
    /// Размер файла открытого ключа в байтах.
    /// </summary>
    public byte PubFileSize { get; protected set; }
    /// <summary>
    /// Количество файлов открытых ключей.
    /// </summary>
    public byte PubFileCount { get; set; }
    /// <summary>
    /// Размер файла закрытого ключа в байтах.
    /// </summary>
    public byte PrFileSize { get; protected set; }
    /// <summary>
    /// Количество файлов закрытых ключей.
    /// </summary>
    public byte PrFileCount { get; set; }
    /// <summary>
    /// Размер файла секретного ключа в байтах.
    /// </summary>
    public byte SkFileSize { get; protected set; }
    /// <summary>
    /// Количество файлов секретных ключей.
    /// </summary>
    public byte SkFileCount { get; set; }
    /// <summary>
    /// Supporting mechanisms.
    /// </summary>
    public byte Sm { get; set; }
    /// <summary>
    /// Bit field read by IsDefaultPin through bit 0x2 and by IsTokenSupportsBiometric through bits
    /// 0x4 and 0x8.
    /// </summary>
    public byte Conf { get; set; }

    /// <summary>
    /// New profiles start at version 1.0 until LoadFromToken sets the version.
    /// </summary>
    public Profile()
    {
      VersionMajor = 0x01;
      VersionMinor = 0x00;
    }

    public Profile LoadFromToken(byte soPinRc, byte userPinRc, byte pubFileSize, byte prFileSize, byte skFileSize, byte versionMajor, byte versionMinor)
    {
      SoPinRc = soPinRc;
      UserPinRc = userPinRc;
      PubFileSize = pubFileSize;
      PrFileSize = prFileSize;
      SkFileSize = skFileSize;
      VersionMajor = versionMajor;
      VersionMinor = versionMinor;
      return this;
    }

    /// <summary>
    /// True when either bit 0x4 or bit 0x8 is set, so Conf 0x04 gives true and 0x02 gives false.
    /// </summary>
    public bool IsTokenSupportsBiometric()
    {
      return Conf != 0 && ((Conf & 0x4) == 0x4 || (Conf & 0x8) == 0x8);
    }

    /// <summary>
    /// Only bit 0x2 decides, so Conf 0x06 reports both a default PIN and biometric support.
    /// </summary>
    public bool IsDefaultPin()
    {
      return (Conf & 0x2) == 0x2;
    }

    /// <summary>
    /// Returns Name, which is null for a profile that never had one set.
    /// </summary>
    public override string ToString()
    {
      return Name;
    }
  }
}
