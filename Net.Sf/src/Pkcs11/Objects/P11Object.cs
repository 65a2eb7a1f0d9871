/*
 * A token object: its attributes are the P11Attribute fields of its class and of the classes above it.
 * An object read from the token remembers the values it was read with, so that saving writes back only
 * what the caller changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11.Objects
{
  public abstract class P11Object : IDisposable
  {
    protected Session session;
    private readonly ObjectClassAttribute class_;
    private Dictionary<CKA, byte[]> readValues = new Dictionary<CKA, byte[]>();

    protected P11Object(CKO objectClass)
    {
      class_ = new ObjectClassAttribute(objectClass);
      Label = new CharArrayAttribute(CKA.LABEL);
      Token = new BooleanAttribute(CKA.TOKEN);
      Private = new BooleanAttribute(CKA.PRIVATE);
      Modifiable = new BooleanAttribute(CKA.MODIFIABLE);
    }

    public uint HObj { get; private set; }

    public CharArrayAttribute Label { get; private set; }

    public BooleanAttribute Token { get; private set; }

    public BooleanAttribute Private { get; private set; }

    public BooleanAttribute Modifiable { get; private set; }

    /// The assigned attributes of the object, as the library takes them.
    public static CK_ATTRIBUTE[] GetAssignedAttributes(P11Object obj)
    {
      return obj.Attributes().Where(a => a.IsAssigned).Select(a => a.CK_ATTRIBUTE).ToArray();
    }

    public void Dispose()
    {
      foreach (var a in Attributes())
        a.Dispose();
    }

    /// Reads the object's attributes and the extra templates from the token; returns the extra ones read.
    protected virtual P11Attribute[] ReadAttributes(List<P11Attribute> extra)
    {
      extra = extra ?? new List<P11Attribute>();
      var all = Attributes().Where(IsReadable).Concat(extra).ToList();
      var values = session.Token.Module.P11Module.GetAttributeValue(session.HSession, HObj, all.Select(a => a.CKA).ToArray());
      for (var i = 0; i < all.Count; i++)
      {
        if (values[i] != null)
          all[i].Load(values[i]);
      }
      return extra.ToArray();
    }

    /// Whether the object's attribute is read from the token in the current session.
    protected virtual bool IsReadable(P11Attribute attribute)
    {
      return true;
    }

    /// Binds the object to a token object and reads it.
    internal void Load(Session session, uint hObj)
    {
      this.session = session;
      HObj = hObj;
      ReadAttributes(null);
      Saved();
    }

    /// The assigned attributes whose values differ from what was read or last saved.
    internal CK_ATTRIBUTE[] GetChangedAttributes()
    {
      byte[] read;
      return Attributes().Where(a => a.IsAssigned &&
                                     !(readValues.TryGetValue(a.CKA, out read) && read.SequenceEqual(a.Encode() ?? new byte[0])))
        .Select(a => a.CK_ATTRIBUTE).ToArray();
    }

    internal void Saved()
    {
      readValues = Attributes().Where(a => a.IsAssigned).ToDictionary(a => a.CKA, a => a.Encode() ?? new byte[0]);
    }

    private IEnumerable<P11Attribute> Attributes()
    {
      for (var t = GetType(); t != typeof(object); t = t.BaseType)
      {
        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        {
          var a = typeof(P11Attribute).IsAssignableFrom(f.FieldType) ? (P11Attribute)f.GetValue(this) : null;
          if (a != null)
            yield return a;
        }
      }
    }
  }
}
