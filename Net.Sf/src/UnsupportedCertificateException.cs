using System;

namespace Net.Sf
{
  /// <summary>
  /// Exception handler for not supported certificates.
  /// </summary>
  public class UnsupportedCertificateException : Exception
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="UnsupportedCertificateException"/> class.
    /// </summary>
    public UnsupportedCertificateException()
    { }
  }
}
