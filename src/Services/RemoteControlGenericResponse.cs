/*
 * Reply dictionary for a remote-control request that copies the request's request_id; if reading
 * it fails, the reply is left without that key.
 */
using System;
using Newtonsoft.Json;
using NetOffice.OutlookApi.Enums;
using System.Collections.Generic;

namespace Zalnenia.Services
{
    class RemoteControlGenericResponse : Dictionary<string, object>
    {
        public RemoteControlGenericResponse(dynamic request)
        {
            try
            {
                this["request_id"] = request["request_id"];
            }
            catch (Exception)
            {
            }
        }
    }
}
