/*
 * Presents CKA_CLASS as a CKO; constructing with a class assigns it, so every P11Object template
 * carries CKA_CLASS, while a copy made from a CK_ATTRIBUTE takes the value read.
 */
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11.Objects
{
  /// <summary>
  /// CKA_CLASS.
  /// </summary>
  public class ObjectClassAttribute : UIntAttribute
  {
    public ObjectClassAttribute(CKO objectClass)
      : base(CKA.CLASS)
    {
      ObjectClass = objectClass;
    }

    public ObjectClassAttribute(CK_ATTRIBUTE ckAttr) : base(ckAttr) { }

    public CKO ObjectClass
    {
      get { return (CKO)Value; }
      set { Value = (uint)value; }
    }

    protected override P11Attribute GetCkLoadedCopy()
    {
      return new P11AttributeCreator<ObjectClassAttribute>(CK_ATTRIBUTE).Create();
    }
  }
}
