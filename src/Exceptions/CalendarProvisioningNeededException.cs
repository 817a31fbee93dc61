using System;

namespace Zalnenia.Exceptions
{
    public class CalendarProvisioningNeededException : Exception
    {
        public CalendarProvisioningNeededException()
        {}
    }
}
