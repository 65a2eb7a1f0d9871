/*
 * Makes the typed object for a token object: the class follows CKA_CLASS and CKA_KEY_TYPE, and a data
 * object of the PIN policy application becomes a PinPolicy. Kinds that have no class here give null.
 */
using System;
using System.Text;
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11.Objects
{
  public class P11ObjectCreator<T> where T : P11Object
  {
    private readonly Session session;
    private readonly uint hObj;

    public P11ObjectCreator(Session session, uint hObj)
    {
      this.session = session;
      this.hObj = hObj;
    }

    /// <summary>
    /// Reads the three deciding attributes in one call, picks the class, creates it through its
    /// parameterless constructor and loads all its attributes; the result is null when no class
    /// fits or when the class is not a T.
    /// </summary>
    public T Create()
    {
      var values = session.Token.Module.P11Module.GetAttributeValue(session.HSession, hObj,
        new[] { CKA.CLASS, CKA.KEY_TYPE, CKA.APPLICATION });
      // An object without a key type or an application gives a null entry, passed on as a null CKK
      // or a null string.
      var type = TypeOf((CKO)ToUInt(values[0]),
        values[1] == null ? (CKK?)null : (CKK)ToUInt(values[1]),
        values[2] == null ? null : Encoding.UTF8.GetString(values[2]));
      if (type == null)
        return null;
      var obj = (P11Object)Activator.CreateInstance(type);
      obj.Load(session, hObj);
      return obj as T;
    }

    /// <summary>
    /// Decodes through a scratch UIntAttribute, so 8 bytes give their low 32 bits and shorter
    /// values are read as 4 bytes.
    /// </summary>
    private static uint ToUInt(byte[] value)
    {
      var attribute = new UIntAttribute(CKA.CLASS);
      attribute.Decode(value);
      return attribute.Value;
    }

    private static Type TypeOf(CKO objectClass, CKK? keyType, string application)
    {
      switch (objectClass)
      {
        case CKO.DATA:
          // Only a data object whose CKA_APPLICATION equals PinPolicy's application name becomes a
          // PinPolicy; any other data object, one without an application included, becomes Data.
          return application == PinPolicy.PinPolicyDataObjectAppName ? typeof(PinPolicy) : typeof(Data);
        case CKO.CERTIFICATE:
          return typeof(X509PublicKeyCertificate);
        case CKO.SECRET_KEY:
          switch (keyType)
          {
            case CKK.DES: return typeof(DesSecretKey);
            case CKK.DES2: return typeof(Des2SecretKey);
            case CKK.DES3: return typeof(Des3SecretKey);
            case CKK.AES: return typeof(AesSecretKey);
            case CKK.GOST28147: return typeof(GostSecretKey);
          }
          return null;
        case CKO.PUBLIC_KEY:
          switch (keyType)
          {
            case CKK.RSA: return typeof(RSAPublicKey);
            case CKK.EC: return typeof(GostEcDsaPublicKey);
            // The 256- and 512-bit GOST key types share one class; the CKK.GOST3410 set by its
            // constructor is overwritten by the token's value when the object loads.
            case CKK.GOST3410:
            case CKK.GOST3410_512: return typeof(GostPublicKey);
          }
          return null;
        case CKO.PRIVATE_KEY:
          switch (keyType)
          {
            case CKK.RSA: return typeof(RSAPrivateKey);
            case CKK.EC: return typeof(GostEcDsaPrivateKey);
            case CKK.GOST3410:
            case CKK.GOST3410_512: return typeof(GostPrivateKey);
          }
          return null;
      }
      return null;
    }
  }
}
