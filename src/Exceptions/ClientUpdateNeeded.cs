using System;

namespace Zalnenia.Exceptions
{
    public class ClientUpdateNeeded : Exception
    {
        public String Url { get; set; }

        public ClientUpdateNeeded()
        {}
    }
}
