/*
 * Defines two exception types for a module that failed to load. ModuleLoadException carries a
 * message and an optional inner exception. ModuleLoadExceptionHandlerException also carries a
 * second exception that was raised while the first one was being handled. That nested exception is
 * saved to and restored from serialization data under the key "NestedException". ToString prints
 * both exceptions between start and end marker lines.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace CrtImplementationDetails
{
    [Serializable]
    class ModuleLoadException : Exception
    {
        public const String Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        protected ModuleLoadException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        public ModuleLoadException(String message, Exception innerException)
            : base(message, innerException)
        { }

        public ModuleLoadException(String message)
            : base(message)
        { }
    }

    [Serializable]
    class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        Exception nestedException;

        /// <summary>
        /// The placeholders are filled in this order: {0} is the runtime type, {1} is the message,
        /// {2} is the primary (inner) exception text and {3} is the nested exception text.
        /// </summary>
        private const String formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // This reads back the value that GetObjectData writes. Both methods must use the same
            // key.
            NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
        }

        public ModuleLoadExceptionHandlerException(String message,
                                                   Exception innerException,
                                                   Exception nestedException)
            : base(message, innerException)
        {
            NestedException = nestedException;
        }

        public Exception NestedException
        {
            get { return nestedException; }
            set { nestedException = value; }
        }

        public override String ToString()
        {
            // A missing inner or nested exception becomes an empty section instead of throwing.
            String innerExceptionString = InnerException != null
                                              ? InnerException.ToString()
                                              : String.Empty;

            String nestedExceptionString = NestedException != null
                                               ? NestedException.ToString()
                                               : String.Empty;

            // Example: with Message "load failed" and no inner or nested exception, the result
            // starts with the type name and ": load failed", followed by two empty marked
            // sections.
            return String.Format(formatString,
                                 GetType(),
                                 Message != null ? Message : String.Empty,
                                 innerExceptionString != null ? innerExceptionString : String.Empty,
                                 nestedExceptionString != null ? nestedExceptionString : String.Empty);
        }

        [SecurityCriticalAttribute]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // The base data is written first, and then the nested exception is added under the key
            // that the serialization constructor reads.
            info.AddValue("NestedException", NestedException, typeof(Exception));
        }
    }
}
