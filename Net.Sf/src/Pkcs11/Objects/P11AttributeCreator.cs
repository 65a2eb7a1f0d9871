using System;
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11.Objects
{
  /// <summary>
  /// Makes an attribute of kind T from a native CK_ATTRIBUTE.
  /// </summary>
  public class P11AttributeCreator<T> where T : P11Attribute
  {
    private readonly CK_ATTRIBUTE ckAttr;

    public P11AttributeCreator(CK_ATTRIBUTE ckAttr)
    {
      this.ckAttr = ckAttr;
    }

    public T Create()
    {
      return (T)Activator.CreateInstance(typeof(T), ckAttr);
    }
  }
}
