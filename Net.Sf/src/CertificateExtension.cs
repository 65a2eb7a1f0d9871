/*
 * Holds one certificate extension as three values fixed at construction: its object identifier,
 * its ASN.1-encodable content and whether it is marked critical. The private setters keep an
 * instance unchanged once the constructor has run, so the same object can be passed around while a
 * certificate is built.
 */
using Org.BouncyCastle.Asn1;

namespace Net.Sf
{
  /// <summary>
  /// Extension helper class for certificate sign.
  /// </summary>
  public class CertificateExtension
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="CertificateExtension"/> class.
    /// </summary>
    /// <param name="oid">The oid.</param>
    /// <param name="value">The value.</param>
    /// <param name="isCritical">if set to <c>true</c> extension is critical.</param>
    public CertificateExtension(DerObjectIdentifier oid, Asn1Encodable value, bool isCritical)
    {
      // No argument is checked, so a null identifier or value is stored as given.
      Oid = oid;
      Value = value;
      IsCritical = isCritical;
    }

    /// <summary>
    /// Gets the OID.
    /// </summary>
    /// <value>
    /// The oid.
    /// </value>
    public DerObjectIdentifier Oid { get; private set; }

    /// <summary>
    /// Gets the value.
    /// </summary>
    /// <value>
    /// The value.
    /// </value>
    public Asn1Encodable Value { get; private set; }

    /// <summary>
    /// Gets a value indicating whether this instance is critical.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance is critical; otherwise, <c>false</c>.
    /// </value>
    public bool IsCritical { get; private set; }
  }
}
