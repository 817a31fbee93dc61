/*
 * Pusher channel authorizer that passes each channel and socket to the API together with this
 * device's GUID from the shared state.
 */
using PusherClient;

using log4net;

namespace Zalnenia.Services
{
    class ZalneniaAuthorizer : IAuthorizer
    {
        private API m_api;

        public ZalneniaAuthorizer(API api)
        {
            m_api = api;
        }

        public string Authorize(string channelName, string socketId)
        {
            return m_api.PusherAuthentication(channelName, socketId, StateContainer.Instance.DeviceGuid);
        }
    }
}
