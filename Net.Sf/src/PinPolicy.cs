/*
 * Keeps a PIN-change policy in a public, modifiable token data object labelled PinPolicy: a change
 * period in days and the date of the last change. The policy is written as text such as
 * "pcp=30;pcd=" followed by a yyyy-MM-dd date, and every character is XORed with ENC_KEY to form
 * the object's value. The constructors and HandlePinChange rebuild that value through setValue.
 * ReadAttributes decodes the value read from the token and feeds it through the same
 * range-checking setters.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using Net.Sf.Pkcs11.Objects;
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf
{

  /// <summary>
  /// PIN policy information reader/writer helper object.
  /// </summary>
  public class PinPolicy : Data
  {
    public const int MaxPinChangePeriod = 3650;
    private const string PIN_CHANGE_PERIOD_CFG_NAME = "pcp";
    private const string PIN_CHANGED_DATE_CFG_NAME = "pcd";
    private const string ISO_DATE_STRING_FORMAT = "yyyy-MM-dd";
    private const int DEFAULT_PIN_CHANGE_PERIOD = 30;
    private const byte ENC_KEY = 0xB9;
    private int pinChangePeriod;
    private DateTime pinChangedDate;
    private readonly DateTime defaultPinChangedDate = new DateTime(2015, 1, 1);
    public static readonly String PinPolicyDataObjectName = "PinPolicy";
    public static readonly String PinPolicyDataObjectAppName = "$PIN_POL$";

    /// <summary>
    /// The setter ignores values outside 1 to MaxPinChangePeriod, so a bad period leaves the
    /// previous one, 30 by default, in place.
    /// </summary>
    public int PinChangePeriod
    {
      get { return pinChangePeriod; }
      private set
      {
        if (value > 0 && value <= MaxPinChangePeriod)
        {
          pinChangePeriod = value;
        }
      }
    }

    public DateTime PinChangedDate
    {
      get { return pinChangedDate; }
      // Future dates are ignored and only the date part is kept, so the time of day never reaches
      // the stored text.
      private set
      {
        if (value <= DateTime.Now)
        {
          pinChangedDate = value.Date;
        }
      }
    }

    public PinPolicy()
    {
      pinChangePeriod = DEFAULT_PIN_CHANGE_PERIOD;
      pinChangedDate = defaultPinChangedDate;
      Label.Value = PinPolicyDataObjectName.ToCharArray();
      Application.Value = PinPolicyDataObjectAppName.ToCharArray();
      Private.Value = false;
      Modifiable.Value = true;
      Token.Value = true;
    }

    /// <summary>
    /// The arguments go through the checking setters, so out-of-range input silently falls back to
    /// the defaults of the parameterless constructor before setValue encodes them.
    /// </summary>
    public PinPolicy(int pinChangePeriod, DateTime pinChangedDate)
      : this()
    {
      PinChangePeriod = pinChangePeriod;
      PinChangedDate = pinChangedDate;
      setValue();
    }

    /// <summary>
    /// Records today as the change date and re-encodes Value; nothing here writes the object to the
    /// token.
    /// </summary>
    public void HandlePinChange()
    {
      PinChangedDate = DateTime.Today;
      setValue();
    }

    protected override P11Attribute[] ReadAttributes(List<P11Attribute> attrTemplates)
    {
      if (attrTemplates == null)
      {
        attrTemplates = new List<P11Attribute>();
      }
      // template for the attribute that has to be acquired in authentication state only
      if (!session.IsAuthenticated)
      {
        // Without an authenticated session, CKA.VALUE is requested through this extra template and
        // then picked out of the response below. Single throws unless the response holds exactly
        // one such attribute.
        attrTemplates.Add(new ByteArrayAttribute(CKA.VALUE));
      }

      var attrs = base.ReadAttributes(attrTemplates);

      if (!session.IsAuthenticated)
      { // receive response with CKA.VALUE attribute
        value_ = (ByteArrayAttribute) attrs.Single(a => a.CKA == CKA.VALUE);
      }

      if (Value.Value == null)
      {
        throw new PinPolicyDataException("Can't read PIN policy data.");
      }

      var v = decodeDataValue(Value.Value);
      parseValue(v);

      return attrs;
    }

    private void parseValue(string value)
    {
      // At most two parts are produced, so any further ';' stays in the second part. Each part is
      // matched by its prefix, and the text after its first '=' is taken.
      var configs = value.Split(new [] { ';' }, 2);
      string sPinChangePeriod = string.Empty;
      string sPinChangedDate = string.Empty;
      foreach (var cfg in configs)
      {
        if (cfg.StartsWith(PIN_CHANGE_PERIOD_CFG_NAME))
        {
          sPinChangePeriod = cfg.Substring(cfg.IndexOf('=') + 1);
        }
        else if (cfg.StartsWith(PIN_CHANGED_DATE_CFG_NAME))
        {
          sPinChangedDate = cfg.Substring(cfg.IndexOf('=') + 1);
        }
      }

      int iPinChangePeriod;
      // A missing or non-numeric period throws PinPolicyDataException. A date not in exact
      // yyyy-MM-dd form also throws, after the period has already been applied.
      if (int.TryParse(sPinChangePeriod, out iPinChangePeriod))
      {
        PinChangePeriod = iPinChangePeriod;
      }
      else
      {
        throw new PinPolicyDataException("PIN policy data corrupted.");
      }

      DateTime pinChangedDate;
      if (DateTime.TryParseExact(sPinChangedDate, ISO_DATE_STRING_FORMAT, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.None, out pinChangedDate))
      {
        PinChangedDate = pinChangedDate;
      }
      else
      {
        throw new PinPolicyDataException("PIN policy data corrupted.");
      }
    }

    private void setValue()
    {
      var value = string.Format("{0}={1};{2}={3}",
                                        PIN_CHANGE_PERIOD_CFG_NAME,
                                        PinChangePeriod,
                                        PIN_CHANGED_DATE_CFG_NAME,
                                        pinChangedDate.ToString(ISO_DATE_STRING_FORMAT, CultureInfo.InvariantCulture));

      Value.Value = encodeDataValue(value);
    }

    /// <summary>
    /// Each character is cast to a byte, which keeps only its low eight bits, and XORed with
    /// ENC_KEY. XOR with the same key twice restores the byte, so decodeDataValue exactly reverses
    /// this for the ASCII text that setValue writes.
    /// </summary>
    private byte[] encodeDataValue(string config)
    {
      var val = new byte[config.Length];

      for (int i = 0; i < config.Length; i++)
      {
        var currEnc = (byte)config[i];
        val[i] = (byte)(currEnc ^ ENC_KEY);
      }

      return val;
    }

    private string decodeDataValue(byte[] encoded)
    {
      var decoded = new char[encoded.Length];

      for (int i = 0; i < encoded.Length; i++)
      {
        var currDec = encoded[i];

        decoded[i] = (char)(currDec ^ ENC_KEY);
      }

      return new String(decoded);
    }
  }
}
