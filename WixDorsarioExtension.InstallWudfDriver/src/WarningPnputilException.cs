/*
 * Declares an exception whose four constructors pass their arguments straight to the base
 * Exception, so it can be thrown, wrapped around an inner cause, or serialized.
 */
using System;

namespace WixDorsarioExtension.InstallWudfDriver
{
    [Serializable]
    public class WarningPnputilException : Exception
    {
        public WarningPnputilException() { }
        public WarningPnputilException(string message) : base(message) { }
        public WarningPnputilException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Because Exception implements ISerializable, deserialization calls this constructor to
        /// rebuild the base message and inner exception.
        /// </summary>
        protected WarningPnputilException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
