/*
 * Collects the fields of a certificate subject name and flattens them into an array of alternating
 * OID strings and values. Name, address and contact fields are stored as given. The five
 * identifier setters check the length and left-pad shorter values with zeros. When a value is too
 * long, or for InnOrg not exactly ten characters, they silently keep the old value. ToArray walks
 * the fields in a fixed order and skips every null or empty one, so unset fields never reach the
 * result.
 */
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace Net.Sf
{
  /// <summary>
  /// Distinguished Name for the certificate.
  /// </summary>
  public class DistinguishedName
  {
    private string inn;          // Inn of the subject
    private string innOrg;       // Inn of the organization
    private string snils;        // Snils of the subject
    private string ogrn;         // Ogrn of the subject
    private string ogrnIp;       // Ogrn of the ip
    private string identificationKind; // Identification kind

    /// <summary>
    /// Fixed identifier lengths. Inn, Snils, Ogrn and OgrnIp values shorter than these are padded
    /// with leading zeros and longer ones are ignored, while InnOrg must match its length exactly.
    /// </summary>
    private const int INN_LENGTH = 12;
    private const int INN_ORG_LENGTH = 10;
    private const int SNILS_LENGTH = 11;
    private const int OGRN_LENGTH = 13;
    private const int OGRNIP_LENGTH = 15;

    /// <summary>
    /// Gets or sets the common name (the name of the subject).
    /// </summary>
    /// <value>
    /// The common name.
    /// </value>
    public string CommonName { get; set; }

    /// <summary>
    /// Gets or sets the surname of the subject.
    /// </summary>
    /// <value>
    /// The surname.
    /// </value>
    public string Surname { get; set; }

    /// <summary>
    /// Gets or sets the given name of the subject.
    /// </summary>
    /// <value>
    /// The given name.
    /// </value>
    public string GivenName { get; set; }

    /// <summary>
    /// Gets or sets the unstructured name (the name of user with a license to sign on behalf of legal).
    /// </summary>
    /// <value>
    /// The unstructured name.
    /// </value>
    public string UnstructuredName { get; set; }

    /// <summary>
    /// Gets or sets the email of the subject.
    /// </summary>
    /// <value>
    /// The email.
    /// </value>
    public string Email { get; set; }

    /// <summary>
    /// Gets or sets the subject's title.
    /// </summary>
    /// <value>
    /// The title.
    /// </value>
    public string Title { get; set; }

    /// <summary>
    /// Gets or sets the subject's department.
    /// </summary>
    /// <value>
    /// The department.
    /// </value>
    public string Department { get; set; }

    /// <summary>
    /// Gets or sets the organization.
    /// </summary>
    /// <value>
    /// The organization.
    /// </value>
    public string Organization { get; set; }

    /// <summary>
    /// Gets or sets the street address of the subject.
    /// </summary>
    /// <value>
    /// The street address.
    /// </value>
    public string StreetAddress { get; set; }

    /// <summary>
    /// Gets or sets the city where subject lives.
    /// </summary>
    /// <value>
    /// The city.
    /// </value>
    public string City { get; set; }

    /// <summary>
    /// Gets or sets the state where subject lives.
    /// </summary>
    /// <value>
    /// The state.
    /// </value>
    public string State { get; set; }

    /// <summary>
    /// Gets or sets the country where subject lives.
    /// </summary>
    /// <value>
    /// The country.
    /// </value>
    public string Country { get; set; }

    /// <summary>
    /// Gets or sets the inn of the subject.
    /// </summary>
    /// <value>
    /// The inn.
    /// </value>
    public string Inn
    {
      get { return inn; }
      set
      {
        // A value that is too long is dropped without an error, and the previous Inn stays in
        // place.
        if (value != null && value.Length > INN_LENGTH)
        {
          return;
        }

        // An empty value is stored as it is and later skipped by ToArray; otherwise padding turns,
        // for example, "12345" into "000000012345".
        inn = !string.IsNullOrEmpty(value) && value.Length < INN_LENGTH ? value.PadLeft(INN_LENGTH, '0') : value;
      }
    }

    /// <summary>
    /// Gets or sets the inn_org of the organization.
    /// </summary>
    /// <value>
    /// The inn_org.
    /// </value>
    public string InnOrg
    {
      get { return innOrg; }
      set
      {
        // Unlike the other identifiers, InnOrg is never padded: a nine- or eleven-character value
        // is ignored and the old value is kept.
        if (value == null || value.Length != INN_ORG_LENGTH)
        {
          return;
        }

        innOrg = value;
      }
    }

    /// <summary>
    /// Gets or sets the snils of the subject.
    /// </summary>
    /// <value>
    /// The snils.
    /// </value>
    public string Snils
    {
      get { return snils; }
      set
      {
        if (value != null && value.Length > SNILS_LENGTH)
        {
          return;
        }

        // Same rule as Inn with eleven characters: "123" is stored as "00000000123".
        snils = !string.IsNullOrEmpty(value) && value.Length < SNILS_LENGTH ? value.PadLeft(SNILS_LENGTH, '0') : value;
      }
    }

    /// <summary>
    /// Gets or sets the ogrn of the organization.
    /// </summary>
    /// <value>
    /// The ogrn.
    /// </value>
    public string Ogrn
    {
      get { return ogrn; }
      set
      {
        if (value != null && value.Length > OGRN_LENGTH)
        {
          return;
        }

        // Padded to thirteen characters; an empty value clears the field.
        ogrn = !string.IsNullOrEmpty(value) && value.Length < OGRN_LENGTH ? value.PadLeft(OGRN_LENGTH, '0') : value;
      }
    }

    /// <summary>
    /// Gets or sets the ogrn of the ip.
    /// </summary>
    /// <value>
    /// The ogrn of the ip.
    /// </value>
    public string OgrnIp
    {
      get { return ogrnIp; }
      set
      {
        if (value != null && value.Length > OGRNIP_LENGTH)
        {
          return;
        }

        // Padded to fifteen characters, so "1" becomes fourteen zeros followed by "1".
        ogrnIp = !string.IsNullOrEmpty(value) && value.Length < OGRNIP_LENGTH ? value.PadLeft(OGRNIP_LENGTH, '0') : value;
      }
    }

    /// <summary>
    /// Gets or sets the identification kind.
    /// </summary>
    public string IdentificationKind
    {
      get { return identificationKind; }
      set
      {
        int k;
        // Only text that int.TryParse accepts is kept; anything else leaves the previous value
        // unchanged.
        if (!int.TryParse(value, out k))
        {
          return;
        }

        // Storing the parsed number rather than the input normalises it, so " 07" is stored as
        // "7".
        identificationKind = k.ToString();
      }
    }

    /// <summary>
    /// Returns the distinguished name fields as a flat list of OID and value pairs.
    /// </summary>
    public string[] ToArray()
    {
      var list = new List<string>(34);
      AddValueTo(list, OgrnIpOid, OgrnIp);
      AddValueTo(list, OgrnOid, Ogrn);
      AddValueTo(list, InnOid, Inn);
      AddValueTo(list, SnilsOid, Snils);
      AddValueTo(list, InnOrgOid, InnOrg);
      AddValueTo(list, X509Name.C, Country);
      AddValueTo(list, X509Name.ST, State);
      AddValueTo(list, X509Name.L, City);
      AddValueTo(list, X509Name.Street, StreetAddress);
      AddValueTo(list, X509Name.O, Organization);
      AddValueTo(list, X509Name.OU, Department);
      AddValueTo(list, X509Name.UnstructuredName, UnstructuredName);
      AddValueTo(list, X509Name.T, Title);
      AddValueTo(list, X509Name.EmailAddress, Email);
      AddValueTo(list, X509Name.GivenName, GivenName);
      AddValueTo(list, X509Name.Surname, Surname);
      AddValueTo(list, X509Name.CN, CommonName);

      return list.ToArray();
    }

    /// <summary>
    /// Adds the dotted OID string and then the value, so even indexes always hold OIDs and odd
    /// indexes hold their values; a null or empty value adds nothing.
    /// </summary>
    private static void AddValueTo(List<string> list, DerObjectIdentifier dnFieldType, string value)
    {
      if (string.IsNullOrEmpty(value))
      {
        return;
      }

      list.Add(dnFieldType.Id);
      list.Add(value);
    }

    /// <summary>
    /// Object identifiers under which the identifier fields appear in the array built by ToArray.
    /// </summary>
    public static readonly DerObjectIdentifier InnOid = new DerObjectIdentifier("1.2.643.3.131.1.1");
    public static readonly DerObjectIdentifier InnOrgOid = new DerObjectIdentifier("1.2.643.100.4");
    public static readonly DerObjectIdentifier SnilsOid = new DerObjectIdentifier("1.2.643.100.3");
    public static readonly DerObjectIdentifier OgrnOid = new DerObjectIdentifier("1.2.643.100.1");
    public static readonly DerObjectIdentifier OgrnIpOid = new DerObjectIdentifier("1.2.643.100.5");
  }
}
