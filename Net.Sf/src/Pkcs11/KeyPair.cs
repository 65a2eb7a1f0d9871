/*
 * Holds a public key object and a private key object as one pair; the constructor stores both as
 * given, and either can be replaced later through its setter.
 */
using Net.Sf.Pkcs11.Objects;

namespace Net.Sf.Pkcs11
{
  /// <summary>
  /// Пара ключей открытый - закрытый.
  /// </summary>
  public class KeyPair
  {
    /// <summary>
    /// Открытый ключ.
    /// </summary>
    public PublicKey PublicKey { get; set; }
    /// <summary>
    /// Закрытый ключ.
    /// </summary>
    public PrivateKey PrivateKey { get; set; }

    /// <summary>
    /// Конструктор пары ключей.
    /// </summary>
    /// <param name="publicKey">Открытый ключ.</param>
    /// <param name="privateKey">Закрытый ключ.</param>
    public KeyPair(PublicKey publicKey, PrivateKey privateKey)
    {
      PublicKey = publicKey;
      PrivateKey = privateKey;
    }
  }
}
