/*
 * Stores a Profile on disk inside a wrapper that also carries a CRC-32 of the profile's serialized
 * bytes. SaveProfile serializes the profile to memory, checksums those bytes and then serializes
 * the wrapper to the file. LoadProfile deserializes the wrapper, recomputes the checksum, throws
 * if it differs and only then deserializes the inner bytes. Both reads run through ProfileBinder,
 * which admits only the wrapper, Profile and its subclasses, strings, string arrays and byte
 * arrays.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Net.Sf
{
  /// <summary>
  /// Profile with CRC32 checksum
  /// </summary>
  [Serializable]
  public class ProfileWithCrc
  {
    /// <summary>
    /// Serialized profile
    /// </summary>
    public byte[] ProfileData { get; private set; }

    /// <summary>
    /// CRC32 checksum
    /// </summary>
    public uint Crc { get; private set; }

    /// <summary>
    /// Check CRC32 checksum and load token profile. 
    /// </summary>
    /// <param name="fileName">Token profile full path</param>
    /// <returns>Token profile</returns>
    /// <exception cref="Exception">Profile is corrupted</exception>
    public static Profile LoadProfile(string fileName)
    {
      var bf = new BinaryFormatter();
      bf.Binder = new ProfileBinder();
      using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
      {
        var profileWithCrc = (ProfileWithCrc)bf.Deserialize(fs);
        // The check runs before the inner bytes are deserialized, so a changed profile is rejected
        // with the file name in the message.
        if (Crc32.ComputeChecksum(profileWithCrc.ProfileData) != profileWithCrc.Crc)
        {
          throw new Exception("Corrupted profile: " + fileName);
        }
        using(var ms = new MemoryStream(profileWithCrc.ProfileData))
        {
          return (Profile)bf.Deserialize(ms);
        }
      }
    }

    /// <summary>
    /// Save token profile and compute CRC32 checksum. 
    /// </summary>
    /// <param name="profile">Token profile</param>
    /// <param name="fileName">Token profile full path</param>
    public static void SaveProfile(Profile profile, string fileName)
    {
      var bf = new BinaryFormatter();
      var profileWithCrc = new ProfileWithCrc();
      using (var ms = new MemoryStream())
      {
        bf.Serialize(ms, profile);
        // GetBuffer returns the stream's whole internal buffer. The checksum is computed over
        // exactly the array that gets stored, so the check at load time compares the same bytes.
        profileWithCrc.ProfileData = ms.GetBuffer();
        profileWithCrc.Crc = Crc32.ComputeChecksum(profileWithCrc.ProfileData);
      }
      using (var fs = new FileStream(fileName, FileMode.Create))
      {
        bf.Serialize(fs, profileWithCrc);
      }
    }

    /// <summary>
    /// Restricts deserialization to profile types.
    /// </summary>
    private sealed class ProfileBinder : SerializationBinder
    {
      public override Type BindToType(string assemblyName, string typeName)
      {
        // Any other type, or one that cannot be resolved, throws SerializationException and stops
        // deserialization.
        var type = Type.GetType(typeName + ", " + assemblyName, false);
        if (type != null &&
            (type == typeof(ProfileWithCrc) || typeof(Profile).IsAssignableFrom(type) ||
             type == typeof(string) || type == typeof(string[]) || type == typeof(byte[])))
        {
          return type;
        }
        throw new SerializationException("Unexpected type in profile: " + typeName);
      }
    }
  }
}
