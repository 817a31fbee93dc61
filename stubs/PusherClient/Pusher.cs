// Stands in for the Pusher .NET client library (PusherClient): the connection to a Pusher
// service, speaking the Pusher wire protocol version 7 over ClientWebSocket. It connects to
// PUSHER_URL when set, else to the public Pusher host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PusherClient
{
    public class Pusher
    {
        private readonly PusherOptions m_options;
        private readonly string m_url;
        private readonly Dictionary<string, Channel> m_channels = new Dictionary<string, Channel>();
        private readonly object m_lock = new object();
        private readonly object m_sendLock = new object();
        // Callbacks into the caller run in order on this chain, off the receive loop.
        private Task m_dispatch = Task.FromResult(0);
        private ClientWebSocket m_socket;
        private CancellationTokenSource m_cancel;

        public Pusher(string applicationKey, PusherOptions options)
        {
            m_options = options;
            string baseUrl = Environment.GetEnvironmentVariable("PUSHER_URL");
            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = (options.Encrypted ? "wss" : "ws") + "://ws.pusherapp.com";
            }
            m_url = baseUrl.TrimEnd('/') + "/app/" + applicationKey + "?protocol=7";
            Host = new Uri(m_url).Authority;
            State = ConnectionState.Initialized;
        }

        public event ConnectionStateChangedEventHandler ConnectionStateChanged;

        public event ErrorEventHandler Error;

        public ConnectionState State { get; private set; }

        public string Host { get; private set; }

        public string SocketID { get; private set; }

        public void Connect()
        {
            ClientWebSocket socket = new ClientWebSocket();
            CancellationTokenSource cancel = new CancellationTokenSource();
            m_socket = socket;
            m_cancel = cancel;
            SetState(ConnectionState.Connecting);
            Task.Run(() => Run(socket, cancel.Token));
        }

        public void Disconnect()
        {
            SetState(ConnectionState.Disconnected);
            // Cancelling the pending receive aborts the socket and ends the receive loop.
            m_cancel?.Cancel();
        }

        public Channel Subscribe(string channelName)
        {
            Channel channel;
            lock (m_lock)
            {
                if (!m_channels.TryGetValue(channelName, out channel))
                {
                    channel = channelName.StartsWith("presence-") ? new PresenceChannel(channelName, this) : new Channel(channelName, this);
                    m_channels[channelName] = channel;
                    // Before the connection is up, the subscription is sent once it is established.
                    if (State == ConnectionState.Connected)
                    {
                        SendSubscribe(channel);
                    }
                }
            }
            return channel;
        }

        internal void Send(JObject message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            lock (m_sendLock)
            {
                if (State != ConnectionState.Connected)
                {
                    throw new PusherException("Not connected");
                }
                // Run outside any synchronization context, so that a UI thread may send too.
                Task.Run(() => m_socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)).GetAwaiter().GetResult();
            }
        }

        private async Task Run(ClientWebSocket socket, CancellationToken token)
        {
            try
            {
                await socket.ConnectAsync(new Uri(m_url), token).ConfigureAwait(false);
                byte[] buffer = new byte[8192];
                MemoryStream message = new MemoryStream();
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        Handle((JObject)ParseJson(Encoding.UTF8.GetString(message.ToArray())));
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception e)
            {
                if (!token.IsCancellationRequested)
                {
                    RaiseError(new PusherException(e.Message));
                }
            }
            socket.Dispose();
            // The connection stays closed after a drop or a close from the server. The Pusher .NET
            // client reconnects on its own, but this stub retries nothing, so only a new Connect
            // call opens another socket.
            SetState(ConnectionState.Disconnected);
        }

        private void Handle(JObject message)
        {
            string eventName = (string)message["event"];
            string channelName = (string)message["channel"];
            JToken data = message["data"];
            // Protocol messages carry their data as a JSON-encoded string.
            if (data != null && data.Type == JTokenType.String)
            {
                data = ParseJson((string)data);
            }

            if (eventName == "pusher:connection_established")
            {
                lock (m_lock)
                {
                    SocketID = (string)data["socket_id"];
                    SetState(ConnectionState.Connected);
                    foreach (Channel channel in m_channels.Values)
                    {
                        SendSubscribe(channel);
                    }
                }
            }
            else if (eventName == "pusher:ping")
            {
                Send(new JObject { ["event"] = "pusher:pong", ["data"] = new JObject() });
            }
            else if (eventName == "pusher:error")
            {
                RaiseError(new PusherException(data is JObject error ? (string)error["message"] : (string)data));
            }
            else if (channelName != null)
            {
                Channel channel;
                lock (m_lock)
                {
                    m_channels.TryGetValue(channelName, out channel);
                }
                if (channel != null)
                {
                    Dispatch(() => channel.Receive(eventName, data));
                }
            }
        }

        // Authorizes (private- and presence- channels) on a worker thread, then subscribes.
        private void SendSubscribe(Channel channel)
        {
            string socketId = SocketID;
            Task.Run(() =>
            {
                try
                {
                    JObject data = new JObject { ["channel"] = channel.Name };
                    if (channel.Name.StartsWith("private-") || channel.Name.StartsWith("presence-"))
                    {
                        string reply = m_options.Authorizer.Authorize(channel.Name, socketId);
                        if (reply == null)
                        {
                            throw new PusherException("Authorization failed for " + channel.Name);
                        }
                        JObject auth = (JObject)ParseJson(reply);
                        data["auth"] = auth["auth"];
                        if (channel is PresenceChannel)
                        {
                            data["channel_data"] = auth["channel_data"];
                        }
                    }
                    Send(new JObject { ["event"] = "pusher:subscribe", ["data"] = data });
                }
                catch (Exception e)
                {
                    RaiseError(e as PusherException ?? new PusherException(e.Message));
                }
            });
        }

        private void SetState(ConnectionState state)
        {
            lock (m_lock)
            {
                if (State == state)
                {
                    return;
                }
                State = state;
            }
            Dispatch(() => ConnectionStateChanged?.Invoke(this, state));
        }

        private void RaiseError(PusherException error)
        {
            Dispatch(() => Error?.Invoke(this, error));
        }

        private void Dispatch(Action action)
        {
            lock (m_lock)
            {
                m_dispatch = m_dispatch.ContinueWith(t => action(), TaskScheduler.Default);
            }
        }

        private static JToken ParseJson(string json)
        {
            // Strings that look like dates stay strings.
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader);
            }
        }
    }
}
