/*
 * Holds the value of a PKCS#11 attribute that passes two native callbacks, one to start and one to
 * finish a fast PKCS#7 signature, each with an opaque pointer parameter. The properties and events
 * store these four parts and recompute IsAssigned after every change, so the attribute counts as
 * set only when all four are present. Encode lays them out in a CK_SOLRODOR_PKCS7_FAST_SIGN_INFO
 * structure and copies its bytes through unmanaged memory. Decode goes the other way.
 */
using System;
using System.Runtime.InteropServices;
using Net.Sf.Delegates.Callback;
using Net.Sf.Pkcs11.Objects;
using Net.Sf.Pkcs11.Wrapper;
using Net.Sf.Wrapper;

namespace Net.Sf.Objects
{
  /// <summary>
  /// Информация о методах и параметрах, обеспечивающих выполнения операции подписи методом <see cref="CKM.SOLRODOR_PKCS7_SIGN_FAST"/>.
  /// </summary>
  public class FastSignInfoAttribute : P11Attribute
  {
    /// <summary>
    /// Both parameters start as IntPtr.Zero, which UpdateAssignedValue treats as unset.
    /// </summary>
    private IntPtr _initCbParameter = IntPtr.Zero;
    private IntPtr _finishCbParameter = IntPtr.Zero;
    /// <summary>
    /// These fields keep the delegate instances referenced by this object, and their combined
    /// delegates are what Encode marshals.
    /// </summary>
    private CK_SOLRODOR_PKCS7_FAST_SIGN_INIT_CB _initCb;
    private CK_SOLRODOR_PKCS7_FAST_SIGN_FINISH_CB _finishCb;

    #region Public Properties

    /// <summary>
    /// Параметр, передаваемый в методу <see cref="CK_SOLRODOR_PKCS7_FAST_SIGN_INIT_CB"/>.
    /// </summary>
    internal IntPtr InitCbParameter
    {
      get { return _initCbParameter; }
      set
      {
        _initCbParameter = value;
        UpdateAssignedValue();
      }
    }

    /// <summary>
    /// Параметр, передаваемый в методу <see cref="CK_SOLRODOR_PKCS7_FAST_SIGN_FINISH_CB"/>.
    /// </summary>
    internal IntPtr FinishCbParameter
    {
      get { return _finishCbParameter; }
      set
      {
        _finishCbParameter = value;
        UpdateAssignedValue();
      }
    }

    /// <summary>
    /// Метод, обеспечивающий инициализацию операции подписи.
    /// </summary>
    internal event CK_SOLRODOR_PKCS7_FAST_SIGN_INIT_CB InitCb
    {
      // Adding or removing a handler changes the delegate and immediately refreshes IsAssigned, so
      // removing the last handler marks the attribute as unset again.
      add
      {
        _initCb += value;
        UpdateAssignedValue();
      }
      remove
      {
        _initCb -= value;
        UpdateAssignedValue();
      }
    }

    /// <summary>
    /// Метод, обеспечивающий завершения операции подписи.
    /// </summary>
    internal event CK_SOLRODOR_PKCS7_FAST_SIGN_FINISH_CB FinishCb
    {
      add
      {
        _finishCb += value;
        UpdateAssignedValue();
      }
      remove
      {
        _finishCb -= value;
        UpdateAssignedValue();
      }
    }
    #endregion

    /// <summary>
    /// Устанавливает новый екземпляр класс <see cref="FastSignInfoAttribute"/>.
    /// </summary>
    public FastSignInfoAttribute() : base((uint)CKA.SOLRODOR_PKCS7_FAST_SIGN_INFO) { }

    /// <summary>
    /// Устанавливает новый екземпляр класс <see cref="FastSignInfoAttribute"/>.
    /// </summary>
    /// <param name="ckAttr">Ссылка на структуру <see cref="CK_ATTRIBUTE"/>, хранящую характеристики атрибута.</param>
    public FastSignInfoAttribute(CK_ATTRIBUTE ckAttr) : base(ckAttr) { }

    #region Public Methods

    /// <summary>
    /// Кодирует внутреннее значение экземпляра класса <see cref="FastSignInfoAttribute"/> в массив байт.
    /// </summary>
    /// <returns>Массив байт, содержащий информацию о вызываемых методах.</returns>
    public override byte[] Encode()
    {
      // Создание структуры
      CK_SOLRODOR_PKCS7_FAST_SIGN_INFO fastSignInfo = new CK_SOLRODOR_PKCS7_FAST_SIGN_INFO()
      {
        InitCb = _initCb,
        pParameterInitCb = _initCbParameter,
        FinishCb = _finishCb,
        pParameterFinishCb = _finishCbParameter
      };

      // Вычисления длины структуры
      int structSize = Marshal.SizeOf(fastSignInfo);
      // Выделение памяти (sizeof(CK_SOLRODOR_PKCS7_FAST_SIGN_INFO || sizeof(CK_SOLRODOR_PKCS7_FAST_SIGN_INIT_CB) || sizeof(CK_SOLRODOR_PKCS7_FAST_SIGN_FINISH_CB)
      IntPtr bufPointer = Marshal.AllocHGlobal(structSize);

      // Marshal.StructureToPtr turns the delegate fields into native function pointers, so the
      // resulting bytes hold raw addresses that are meaningful only inside the current process.
      try
      {
        // Копирование данных из структуры в выделенную память
        Marshal.StructureToPtr(fastSignInfo, bufPointer, true);
        // Копирование выделенной памяти в массив байт
        byte[] buffer = new byte[structSize];
        // Copies the structure byte by byte. The array length is Marshal.SizeOf of the structure,
        // so it differs between 32-bit and 64-bit processes.
        for (int i = 0; i < structSize; i++)
        {
          buffer[i] = Marshal.ReadByte(bufPointer, i);
        }
        return buffer;
      }
      finally
      {
        // Освобождение памяти
        Marshal.FreeHGlobal(bufPointer);
      }
    }

    /// <summary>
    /// Декодирует массив байт в значение экземпляра класса <see cref="FastSignInfoAttribute"/>.
    /// </summary>
    /// <param name="val">Массив байт, с информацией вызываемых методов.</param>
    public override void Decode(byte[] val)
    {
      // val must hold at least a full structure, because PtrToStructure reads Marshal.SizeOf bytes
      // from this buffer of val.Length bytes.
      IntPtr bufPointer = Marshal.AllocHGlobal(val.Length);

      try
      {
        // Копирование массива байт в выделенную память
        for (int i = 0; i < val.Length; i++)
        {
          Marshal.WriteByte(bufPointer, i, val[i]);
        }

        // Копирование выделенной памяти в структуру
        CK_SOLRODOR_PKCS7_FAST_SIGN_INFO fastSignInfo = (CK_SOLRODOR_PKCS7_FAST_SIGN_INFO) Marshal.PtrToStructure(bufPointer, typeof (CK_SOLRODOR_PKCS7_FAST_SIGN_INFO));

        // Копирование данных из структуры в локальные переменные
        _initCb = fastSignInfo.InitCb;
        // The fields are assigned directly, bypassing the properties and events, so IsAssigned is
        // not recomputed here.
        _initCbParameter = fastSignInfo.pParameterInitCb;
        _finishCb = fastSignInfo.FinishCb;
        _finishCbParameter = fastSignInfo.pParameterFinishCb;

      }
      finally
      {
        // Освобождение памяти
        Marshal.FreeHGlobal(bufPointer);
      }
    }

    /// <summary>
    /// Конструирование текстового представления экземпляра объекта.
    /// </summary>
    /// <returns>Текстовое представление экземпляра объекта.</returns>
    public override String ToString()
    {
      // Prints the names of the methods behind both callbacks (empty when unset) and both parameters in hexadecimal.
      return String.Format("[FastSignInfoAttribute InitCb={0} InitCbParameter=0x{1} FinishCb={2} FinishCbParameter=0x{3}]", _initCb?.Method.Name, _initCbParameter.ToString("X"), _finishCb?.Method.Name, _finishCbParameter.ToString("X"));
    }
    #endregion

    #region Protected Methods
    /// <summary>
    /// Builds a new FastSignInfoAttribute from the current CK_ATTRIBUTE through the generic
    /// P11AttributeCreator.
    /// </summary>
    protected override P11Attribute GetCkLoadedCopy()
    {
      return new P11AttributeCreator<FastSignInfoAttribute>(CK_ATTRIBUTE).Create();
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// A single missing callback or a zero parameter leaves the attribute unassigned.
    /// </summary>
    private void UpdateAssignedValue()
    {
      IsAssigned =
        (_initCbParameter != IntPtr.Zero) &&
        (_finishCbParameter != IntPtr.Zero) &&
        (_initCb != null) &&
        (_finishCb != null);
    }
    #endregion
  }
}
