// Stands in for the Zalnenia service and the Pusher service: the seed settings and the state the
// stand-in server keeps in memory for the life of the process.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ZalneniaServer;

public class Account
{
    public string Username { get; set; }
    [JsonIgnore] public string Password { get; set; }
    public int UserId { get; set; }
    public string Name { get; set; }
}

/// <summary>Everything the seed file (and command-line overrides) decide.</summary>
public class Settings
{
    public List<Account> Accounts { get; } = new();
    public string MinVersion, LatestVersion, UpdateUrl, PusherKey, PusherSecret;
    public int AutoSyncEveryMinutes, MaxDevices, SyncUpTo, SyncBackTo, SyncIncrement, SyncChunkSize;
    public bool LogUploadsContinue;

    public static Settings From(IConfiguration c)
    {
        string Need(string key) => c[key] ?? throw new InvalidOperationException("seed lacks " + key);
        var s = new Settings
        {
            MinVersion = Need("min_version"),
            LatestVersion = Need("latest_version"),
            UpdateUrl = Need("update_url"),
            AutoSyncEveryMinutes = int.Parse(Need("auto_sync_every_minutes")),
            MaxDevices = int.Parse(Need("max_devices")),
            LogUploadsContinue = bool.Parse(Need("log_uploads_continue")),
            PusherKey = Need("pusher_key"),
            PusherSecret = Need("pusher_secret"),
            SyncUpTo = int.Parse(Need("calendar_window:sync_up_to")),
            SyncBackTo = int.Parse(Need("calendar_window:sync_back_to")),
            SyncIncrement = int.Parse(Need("calendar_window:sync_increment")),
            SyncChunkSize = int.Parse(Need("calendar_window:sync_chunk_size")),
        };
        foreach (var a in c.GetSection("accounts").GetChildren())
            s.Accounts.Add(new Account { Username = a["username"], Password = a["password"], UserId = int.Parse(a["user_id"]), Name = a["name"] ?? a["username"] });
        return s;
    }

    /// <summary>"key:hex(HMAC-SHA256(secret, text))", as Pusher auth strings are made.</summary>
    public string Sign(string text) =>
        PusherKey + ":" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(PusherSecret), Encoding.UTF8.GetBytes(text)));

    public static bool Below(string version, string than) =>
        Version.TryParse(version, out var a) && Version.TryParse(than, out var b) && a < b;
}

public class Device
{
    public string Guid { get; set; }
    public string Name { get; set; }
    public string DeviceType { get; set; }
    public string Version { get; set; }
    public int UserId { get; set; }
    public DateTime RegisteredAt { get; set; }
    public DateTime LastRegisteredAt { get; set; }
}

public class ServerCalendar
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string Type { get; set; }
    public string Title { get; set; }
    public string Link { get; set; }
    public string ExternalId { get; set; }
    public string DeviceGuid { get; set; }
    public string Version { get; set; }
    public bool Enabled { get; set; }
    public int SyncUpTo { get; set; }
    public int SyncBackTo { get; set; }
    public int SyncIncrement { get; set; }
    public int SyncChunkSize { get; set; }
}

public class ServerAddressBook
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string Type { get; set; }
    public string Name { get; set; }
    public string ExternalId { get; set; }
    public string DeviceGuid { get; set; }
    public bool Enabled { get; set; }
}

/// <summary>An uploaded event (EventEntry) or contact (ContactEntry), as the device sent it.</summary>
public class StoredItem
{
    public int ContainerId { get; set; }
    public string Id { get; set; }
    public string ModifiedMs { get; set; }
    public string Etag { get; set; }
    public DateTime StoredAt { get; set; }
    public JsonNode Entry { get; set; }
}

public class SyncSignal
{
    public DateTime Time { get; set; }
    public string Kind { get; set; }
    public int Id { get; set; }
    public string DeviceGuid { get; set; }
    public string DeviceName { get; set; }
    public bool? Success { get; set; }
    public string SyncResult { get; set; }
    public string StartRangeMs { get; set; }
    public string EndRangeMs { get; set; }
}

public class LogLine
{
    public DateTime ReceivedAt { get; set; }
    public string UserId { get; set; }
    public string Session { get; set; }
    public string Client { get; set; }
    public string Version { get; set; }
    public string Level { get; set; }
    public string Text { get; set; }
    public string Time { get; set; }
}

public class TitleEdit
{
    public int CalendarId { get; set; }
    public string ExternalId { get; set; }
    public string Title { get; set; }
    public DateTime QueuedAt { get; set; }
}

public class ClientEvent
{
    public DateTime Time { get; set; }
    public string SocketId { get; set; }
    public string Channel { get; set; }
    public string Event { get; set; }
    public JsonNode Data { get; set; }
}

/// <summary>All stored state; callers lock the store itself around every use.</summary>
public class Store
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public int NextId = 1, NextEtag = 1;
    public Dictionary<string, Device> Devices = new();
    public List<ServerCalendar> Calendars = new();
    public List<ServerAddressBook> AddressBooks = new();
    public Dictionary<(int, string), StoredItem> Events = new(), Contacts = new();
    public Dictionary<(int, string), TitleEdit> TitleEdits = new();
    public List<SyncSignal> SyncSignals = new();
    public List<LogLine> LogLines = new();
    public Dictionary<string, string> Blobs = new();
    public List<ClientEvent> ClientEvents = new();

    public ServerCalendar Calendar(Account a, int? id) => Calendars.FirstOrDefault(c => c.Id == id && c.UserId == a.UserId);
    public ServerAddressBook AddressBook(Account a, int? id) => AddressBooks.FirstOrDefault(b => b.Id == id && b.UserId == a.UserId);
}
