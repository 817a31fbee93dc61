/*
 * Name and external id pair that Newtonsoft.Json serializes under the keys name and external_id.
 */
using System;
using Newtonsoft.Json;
using Microsoft.Win32;

namespace Zalnenia.Services
{
    [Serializable()]
    class AddressBookInfo
    {
        [JsonProperty("name")]
        public string Name
        {
            get;
            set;
        }

        [JsonProperty("external_id")]
        public string ExternalId
        {
            get;
            set;
        }
    }
}
