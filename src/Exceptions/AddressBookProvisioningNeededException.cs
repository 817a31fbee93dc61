using System;

namespace Zalnenia.Exceptions
{
    public class AddressBookProvisioningNeededException : Exception
    {
        public AddressBookProvisioningNeededException()
        {}
    }
}
