// Part of the stand-in for the Zalnenia service and the Pusher service; this file is the Pusher
// service: the WebSocket side of Pusher protocol 7 at /app/{key}
// (connection, public/private/presence subscriptions checked against the pusher_auth signature,
// presence members, ping/pong, client events relayed to the channel's other subscribers).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalneniaServer;

public class PusherHub(Settings settings, Store store)
{
    record Member(string UserId, JsonNode Info);

    class Conn
    {
        public string SocketId;
        public WebSocket Ws;
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public readonly Dictionary<string, Member> Channels = new(); // channel -> presence member (null elsewhere)
    }

    readonly List<Conn> conns = new(); // lock on it

    public async Task Handle(HttpContext ctx, string key)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = 400;
            await ctx.Response.WriteAsync("WebSocket connections only");
            return;
        }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var conn = new Conn { Ws = ws, SocketId = $"{Random.Shared.Next(1, 1_000_000_000)}.{Random.Shared.Next(1, 1_000_000_000)}" };
        if (key != settings.PusherKey)
        {
            await Send(conn, Message("pusher:error", null, new JsonObject { ["code"] = 4001, ["message"] = $"App key {key} does not exist" }));
            await ws.CloseAsync((WebSocketCloseStatus)4001, "unknown app key", CancellationToken.None);
            return;
        }
        lock (conns) conns.Add(conn);
        await Send(conn, Message("pusher:connection_established", null,
            new JsonObject { ["socket_id"] = conn.SocketId, ["activity_timeout"] = 120 }.ToJsonString()));
        try
        {
            // The hub only answers the client's pusher:ping and never sends a ping of its own to
            // an idle socket, unlike Pusher, whose server may ping a client that has been quiet
            // for the activity timeout.
            while (await Receive(ws) is { } text)
                await OnMessage(conn, text);
        }
        catch (WebSocketException) { }
        finally
        {
            lock (conns) conns.Remove(conn);
            foreach (var channel in conn.Channels.Keys.ToList())
                await Leave(conn, channel);
        }
    }

    static async Task<string> Receive(WebSocket ws)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return null;
            }
            message.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
        }
    }

    async Task OnMessage(Conn conn, string text)
    {
        JsonObject m;
        try { m = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { return; }
        string ev = Str(m?["event"]), channel = Str(m?["channel"]);
        switch (ev)
        {
            case "pusher:ping":
                await Send(conn, Message("pusher:pong", null, "{}"));
                break;
            case "pusher:subscribe":
                await Subscribe(conn, DataObject(m["data"]));
                break;
            case "pusher:unsubscribe":
                if (Str(DataObject(m["data"])?["channel"]) is { } ch && conn.Channels.ContainsKey(ch)) await Leave(conn, ch);
                break;
            case not null when ev.StartsWith("client-"):
                await ClientEvent(conn, ev, channel, m["data"]);
                break;
        }
    }

    async Task Subscribe(Conn conn, JsonObject d)
    {
        string channel = Str(d?["channel"]), auth = Str(d?["auth"]), channelData = Str(d?["channel_data"]);
        if (channel == null) return;
        bool presence = channel.StartsWith("presence-");
        Member member = null;
        if (presence || channel.StartsWith("private-"))
        {
            string signed = presence ? $"{conn.SocketId}:{channel}:{channelData}" : $"{conn.SocketId}:{channel}";
            if (auth != settings.Sign(signed))
            {
                await Send(conn, Message("pusher:error", channel, new JsonObject { ["code"] = 4009, ["message"] = $"Invalid signature for {channel}" }));
                return;
            }
        }
        if (presence)
        {
            var cd = JsonNode.Parse(channelData);
            member = new Member(Str(cd?["user_id"]), cd?["user_info"]?.DeepClone());
        }
        List<Conn> others;
        bool newMember;
        JsonObject hash = new();
        lock (conns)
        {
            others = conns.Where(c => c != conn && c.Channels.ContainsKey(channel)).ToList();
            // No cap is placed on how many members a presence channel holds, unlike Pusher, which
            // limits presence channels to 100 members.
            newMember = presence && !others.Any(c => c.Channels[channel].UserId == member.UserId);
            conn.Channels[channel] = member;
            if (presence)
                foreach (var m in others.Select(c => c.Channels[channel]).Append(member))
                    hash[m.UserId] = m.Info?.DeepClone();
        }
        string data = presence
            ? new JsonObject { ["presence"] = new JsonObject { ["ids"] = new JsonArray(hash.Select(kv => (JsonNode)kv.Key).ToArray()), ["hash"] = hash, ["count"] = hash.Count } }.ToJsonString()
            : "{}";
        await Send(conn, Message("pusher_internal:subscription_succeeded", channel, data));
        if (newMember)
        {
            string added = Message("pusher_internal:member_added", channel,
                new JsonObject { ["user_id"] = member.UserId, ["user_info"] = member.Info?.DeepClone() }.ToJsonString());
            foreach (var c in others) await Send(c, added);
        }
    }

    async Task Leave(Conn conn, string channel)
    {
        List<Conn> others;
        Member member;
        lock (conns)
        {
            conn.Channels.Remove(channel, out member);
            others = conns.Where(c => c != conn && c.Channels.ContainsKey(channel)).ToList();
        }
        if (member != null && !others.Any(c => c.Channels[channel]?.UserId == member.UserId))
        {
            string removed = Message("pusher_internal:member_removed", channel, new JsonObject { ["user_id"] = member.UserId }.ToJsonString());
            foreach (var c in others) await Send(c, removed);
        }
    }

    async Task ClientEvent(Conn conn, string ev, string channel, JsonNode data)
    {
        bool allowed;
        // Any subscriber of a private or presence channel may send client events here with no rate
        // limit, unlike Pusher, where client events must be enabled for the app and are limited
        // per connection.
        lock (conns) allowed = channel != null && (channel.StartsWith("private-") || channel.StartsWith("presence-")) && conn.Channels.ContainsKey(channel);
        if (!allowed)
        {
            await Send(conn, Message("pusher:error", channel, new JsonObject
            {
                ["code"] = 4009, ["message"] = $"Client event rejected: {channel} is not a private or presence channel this connection subscribed to",
            }));
            return;
        }
        // Each accepted client event is also recorded in the store, which Pusher does not do.
        lock (store)
            store.ClientEvents.Add(new ClientEvent { Time = DateTime.UtcNow, SocketId = conn.SocketId, Channel = channel, Event = ev, Data = data?.DeepClone() });
        var relay = new JsonObject { ["event"] = ev, ["channel"] = channel, ["data"] = data?.DeepClone() };
        if (conn.Channels.GetValueOrDefault(channel) is { } member) relay["user_id"] = member.UserId;
        await Broadcast(channel, relay.ToJsonString(), conn);
    }

    /// <summary>Sends an event to every socket subscribed to the channel (for /stub/send).</summary>
    public Task<int> SendToChannel(string channel, string ev, JsonNode data) =>
        Broadcast(channel, new JsonObject { ["event"] = ev, ["channel"] = channel, ["data"] = data }.ToJsonString(), null);

    async Task<int> Broadcast(string channel, string message, Conn except)
    {
        List<Conn> targets;
        lock (conns) targets = conns.Where(c => c != except && c.Channels.ContainsKey(channel)).ToList();
        foreach (var c in targets) await Send(c, message);
        return targets.Count;
    }

    /// <summary>The open sockets and their channels (presence user id, if any), for /stub/dump.</summary>
    public object Sockets()
    {
        lock (conns)
            return conns.Select(c => new { socket_id = c.SocketId, channels = c.Channels.ToDictionary(kv => kv.Key, kv => kv.Value?.UserId) }).ToList();
    }

    static string Message(string ev, string channel, JsonNode data)
    {
        var o = new JsonObject { ["event"] = ev };
        if (channel != null) o["channel"] = channel;
        o["data"] = data;
        return o.ToJsonString();
    }

    static async Task Send(Conn conn, string message)
    {
        await conn.SendLock.WaitAsync();
        try { await conn.Ws.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
        finally { conn.SendLock.Release(); }
    }

    // Subscribe data is an object in protocol 7; a JSON-encoded string is taken as well.
    static JsonObject DataObject(JsonNode n) =>
        (n is JsonValue v && v.TryGetValue<string>(out var s) ? JsonNode.Parse(s) : n) as JsonObject;

    static string Str(JsonNode n) => n is JsonValue v ? v.TryGetValue<string>(out var s) ? s : v.ToJsonString() : n?.ToJsonString();
}
