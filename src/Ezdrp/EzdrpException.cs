/*
 * Defines an exception type whose three constructors each pass their arguments unchanged to the
 * matching Exception base constructor.
 */
using System;

namespace Service.Ezdrp
{
    public class EzdrpException : Exception
    {
        public EzdrpException()
        {
        }

        public EzdrpException(string message)
            : base(message)
        {
        }

        public EzdrpException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
