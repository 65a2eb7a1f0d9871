using System;

namespace Net.Sf.Pkcs11
{
  /// <summary>
  /// Обработчик ошибок SCS.
  /// </summary>
  public class SmartCardServiceException : Exception
  {
    /// <summary>
    /// Устанавливает новый экземпляр класса <see cref="SmartCardServiceException"/>.
    /// </summary>
    public SmartCardServiceException()
      : base()
    { }

    /// <summary>
    /// Устанавливает новый экземпляр класса <see cref="SmartCardServiceException"/> c данными вложенного исключения.
    /// </summary>
    public SmartCardServiceException(Exception inner)
      : base(String.Empty, inner)
    { }
  }
}
