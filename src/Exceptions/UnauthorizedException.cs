/*
 * Declares an exception whose only constructor takes no message or inner exception.
 */
using System;

namespace Zalnenia.Exceptions
{
    public class UnauthorizedException : Exception
    {
        public UnauthorizedException()
        {}
    }
}
