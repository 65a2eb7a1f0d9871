/*
 * Exception thrown when the PIN policy object's value is missing or cannot be parsed.
 */
using System;

namespace Net.Sf
{
  /// <summary>
  /// Exceptions of this type occurs when there is some problem with PIN policy data object.
  /// </summary>
  public class PinPolicyDataException : Exception
  {
    public PinPolicyDataException()
      : base()
    { }

    public PinPolicyDataException(string message)
      : base(message)
    { }
  }
}
