/*
 * Certificate objects: Certificate fixes the class to CKO_CERTIFICATE, and
 * X509PublicKeyCertificate adds its attributes, each unassigned until set or read, so templates
 * carry only what the caller fills in.
 */
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11.Objects
{
  public abstract class Certificate : P11Object
  {
    protected Certificate() : base(CKO.CERTIFICATE) { }
  }

  public class X509PublicKeyCertificate : Certificate
  {
    private const uint CKC_X_509 = 0;
    /// <summary>
    /// Preset to CKC_X_509 and so assigned from construction; as a field of P11Attribute type it is
    /// found by P11Object's reflection and sent with every template of this class.
    /// </summary>
    private readonly UIntAttribute certificateType_ = new UIntAttribute(CKA.CERTIFICATE_TYPE) { Value = CKC_X_509 };

    public X509PublicKeyCertificate()
    {
      Id = new ByteArrayAttribute(CKA.ID);
      Value = new ByteArrayAttribute(CKA.VALUE);
      SerialNumber = new ByteArrayAttribute(CKA.SERIAL_NUMBER);
      Subject = new ByteArrayAttribute(CKA.SUBJECT);
      Issuer = new ByteArrayAttribute(CKA.ISSUER);
      Trusted = new BooleanAttribute(CKA.TRUSTED);
      CertificateCategory = new UIntAttribute(CKA.CERTIFICATE_CATEGORY);
    }

    public ByteArrayAttribute Id { get; private set; }

    public ByteArrayAttribute Value { get; private set; }

    public ByteArrayAttribute SerialNumber { get; private set; }

    public ByteArrayAttribute Subject { get; private set; }

    public ByteArrayAttribute Issuer { get; private set; }

    public BooleanAttribute Trusted { get; private set; }

    public UIntAttribute CertificateCategory { get; private set; }
  }
}
