/*
 * Parses CMS signed data and, for each signer, takes the first certificate in the message's
 * embedded store that matches the signer's SignerID selector. Every signer's certificate must
 * therefore be included in the message.
 */
using System.Collections;
using System.Collections.Generic;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace Net.Sf
{
  public static class Pkcs7Helper
  {
    public static IList<X509Certificate> GetSignersCertificates(byte[] signedData)
    {
      var s = new CmsSignedData(signedData);
      var sStore = s.GetSignerInfos();

      var certificates = new List<X509Certificate>(1);
      foreach (SignerInformation signer in sStore.GetSigners())
      {
        var certbyte = new ArrayList(s.GetCertificates("COLLECTION").GetMatches(signer.SignerID));
        certificates.Add((X509Certificate)certbyte[0]);
      }
      return certificates;
    }
  }
}
