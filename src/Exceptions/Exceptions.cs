/*
 * Exceptions thrown by the API: calendar and address book provisioning errors share one base type;
 * ClientUpdateNeeded carries the update URL.
 */
using System;

namespace Zalnenia.Exceptions
{
    public class ProvisioningNeededException : Exception
    {
    }

    public class CalendarProvisioningNeededException : ProvisioningNeededException
    {
    }

    public class AddressBookProvisioningNeededException : ProvisioningNeededException
    {
    }

    public class ClientUpdateNeeded : Exception
    {
        public string Url { get; set; }
    }
}
