// Stands in for the Zalnenia service (the /v1 HTTP API that src/API.cs calls) and for the Pusher
// service (the WebSocket protocol at /app/{key}), plus /stub/ routes for tests and people on this
// machine. Accounts and settings come from a seed JSON file; all state lives in memory.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalneniaServer;

var builder = WebApplication.CreateBuilder(args);
string seedPath = Path.GetFullPath(builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
builder.Configuration.AddJsonFile(seedPath, optional: false, reloadOnChange: false);
builder.Configuration.AddCommandLine(args); // command-line values override the seed's
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5000");

var settings = Settings.From(builder.Configuration);
var store = new Store();
var hub = new PusherHub(settings, store);
var app = builder.Build();
app.UseWebSockets();
app.Logger.LogInformation("Seed {Seed}: {Count} account(s), Pusher key {Key}", seedPath, settings.Accounts.Count, settings.PusherKey);

IResult J(object o, int status = 200) => Results.Json(o, Store.Json, statusCode: status);
Account Acct(HttpContext c) => (Account)c.Items["account"];
string ClientVersion(HttpContext c, JsonNode body = null) => (string)c.Request.Headers["X-CLIENT-VERSION"] ?? Str(body?["version"]);
object CalendarItem(ServerCalendar c) => new
{
    id = c.Id, name = c.Title, link = c.Link, sync_enabled = c.Enabled,
    sync_up_to = c.SyncUpTo, sync_back_to = c.SyncBackTo, sync_increment = c.SyncIncrement, sync_chunk_size = c.SyncChunkSize,
};
object AddressBookItem(ServerAddressBook b) => new { id = b.Id, name = b.Name, sync_enabled = b.Enabled };

Account Authenticate(HttpContext c)
{
    string h = c.Request.Headers.Authorization;
    if (h == null || !h.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
    string pair;
    try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(h[6..].Trim())); } catch (FormatException) { return null; }
    int i = pair.IndexOf(':');
    if (i < 0) return null;
    return settings.Accounts.FirstOrDefault(a => string.Equals(a.Username, pair[..i], StringComparison.OrdinalIgnoreCase) && a.Password == pair[(i + 1)..]);
}

// Basic auth on every /v1 route. log_upload alone also takes posts that carry no credentials at all:
// the add-in posts log lines before login (user_id -1) without an Authorization header.
var v1 = app.MapGroup("/v1").AddEndpointFilter(async (ctx, next) =>
{
    var http = ctx.HttpContext;
    var account = Authenticate(http);
    bool anonymousLog = http.Request.Path == "/v1/log_upload" && !http.Request.Headers.ContainsKey("Authorization");
    if (account == null && !anonymousLog)
    {
        http.Response.Headers.WWWAuthenticate = "Basic realm=\"Zalnenia\"";
        return J(new { error = "invalid username or password" }, 401);
    }
    http.Items["account"] = account;
    return await next(ctx);
});

v1.MapGet("/userinfo", (HttpContext c) =>
{
    var a = Acct(c);
    string version = ClientVersion(c);
    if (Settings.Below(version, settings.MinVersion)) return J(new { status = 418, error = settings.UpdateUrl });
    return J(new
    {
        username = a.Username, user_id = a.UserId, api_url = $"{c.Request.Scheme}://{c.Request.Host}",
        update_available_url = Settings.Below(version, settings.LatestVersion) ? settings.UpdateUrl : null,
    });
});

v1.MapPost("/register_device", async (HttpContext c) =>
{
    var a = Acct(c);
    var d = (await ReadJson(c))?["device"];
    string guid = Str(d?["guid"]);
    if (string.IsNullOrEmpty(guid)) return J(new { error = "device.guid is missing" });
    lock (store)
    {
        if (!store.Devices.TryGetValue(guid, out var dev) && store.Devices.Values.Count(x => x.UserId == a.UserId) >= settings.MaxDevices)
            return J(new { error = "device limit reached" });
        if (dev == null)
            store.Devices[guid] = dev = new Device { Guid = guid, RegisteredAt = DateTime.UtcNow };
        dev.Name = Str(d["name"]); dev.DeviceType = Str(d["device_type"]); dev.Version = Str(d["version"]);
        dev.UserId = a.UserId; dev.LastRegisteredAt = DateTime.UtcNow;
        return J(new
        {
            name = dev.Name, guid = dev.Guid, device_type = dev.DeviceType, version = dev.Version,
            auto_sync_every_minutes = settings.AutoSyncEveryMinutes,
            calendars = store.Calendars.Where(x => x.UserId == a.UserId && x.DeviceGuid == guid)
                .Select(x => new { id = x.Id, type = x.Type, title = x.Title, external_id = x.ExternalId, enabled = x.Enabled }).ToList(),
            address_books = store.AddressBooks.Where(x => x.UserId == a.UserId && x.DeviceGuid == guid)
                .Select(x => new { id = x.Id, type = x.Type, name = x.Name, external_id = x.ExternalId, enabled = x.Enabled }).ToList(),
        });
    }
});

v1.MapGet("/calendars", (HttpContext c, string type) =>
{
    lock (store)
        return J(new { calendars = store.Calendars.Where(x => x.UserId == Acct(c).UserId && (type == null || x.Type == type)).Select(CalendarItem).ToList() });
});

v1.MapGet("/address_books", (HttpContext c, string type) =>
{
    lock (store)
        return J(new { address_books = store.AddressBooks.Where(x => x.UserId == Acct(c).UserId && (type == null || x.Type == type)).Select(AddressBookItem).ToList() });
});

v1.MapGet("/find_calendar", (HttpContext c, string link) =>
{
    lock (store)
    {
        var cal = store.Calendars.FirstOrDefault(x => x.UserId == Acct(c).UserId && (x.Link == link || x.Title == link));
        return cal == null ? J(new { error = $"no calendar with link or name '{link}'" }) : J(new { calendar_id = cal.Id });
    }
});

v1.MapPost("/create_calendar", async (HttpContext c) =>
{
    var f = await c.Request.ReadFormAsync();
    string link = f["link"], title = f["title"];
    if (string.IsNullOrEmpty(link) && string.IsNullOrEmpty(title)) return J(new { error = "link or title is required" });
    lock (store)
    {
        var cal = new ServerCalendar
        {
            Id = store.NextId++, UserId = Acct(c).UserId, Link = link, Title = string.IsNullOrEmpty(title) ? link : title,
            ExternalId = f["external_id"], DeviceGuid = f["device_guid"], Type = f["type"], Version = f["version"],
            Enabled = !bool.TryParse(f["enabled"], out var en) || en,
            SyncUpTo = settings.SyncUpTo, SyncBackTo = settings.SyncBackTo, SyncIncrement = settings.SyncIncrement, SyncChunkSize = settings.SyncChunkSize,
        };
        store.Calendars.Add(cal);
        return J(new { calendar_id = cal.Id });
    }
});

v1.MapPost("/update_calendar_details", async (HttpContext c) =>
{
    var f = await c.Request.ReadFormAsync();
    lock (store)
    {
        var cal = store.Calendar(Acct(c), ParseInt(f["id"]));
        if (cal == null) return J(new { error = $"unknown calendar id '{f["id"]}'" });
        if (f.ContainsKey("external_id")) cal.ExternalId = f["external_id"];
        if (f.ContainsKey("device_guid")) cal.DeviceGuid = f["device_guid"];
        if (f.ContainsKey("type")) cal.Type = f["type"];
        if (f.ContainsKey("version")) cal.Version = f["version"];
        if (bool.TryParse(f["enabled"], out var en)) cal.Enabled = en;
        return J(new { calendar_id = cal.Id });
    }
});

v1.MapGet("/find_address_book", (HttpContext c, string name) =>
{
    lock (store)
    {
        var book = store.AddressBooks.FirstOrDefault(x => x.UserId == Acct(c).UserId && x.Name == name);
        return book == null ? J(new { error = $"no address book named '{name}'" }) : J(new { address_book_id = book.Id });
    }
});

v1.MapPost("/create_address_book", async (HttpContext c) =>
{
    var f = await c.Request.ReadFormAsync();
    if (string.IsNullOrEmpty(f["name"])) return J(new { error = "name is required" });
    lock (store)
    {
        var book = new ServerAddressBook
        {
            Id = store.NextId++, UserId = Acct(c).UserId, Name = f["name"], ExternalId = f["external_id"],
            DeviceGuid = f["device_guid"], Type = f["type"], Enabled = !bool.TryParse(f["enabled"], out var en) || en,
        };
        store.AddressBooks.Add(book);
        return J(new { address_book_id = book.Id });
    }
});

v1.MapPost("/update_address_book_details", async (HttpContext c) =>
{
    var f = await c.Request.ReadFormAsync();
    lock (store)
    {
        var book = store.AddressBook(Acct(c), ParseInt(f["id"]));
        if (book == null) return J(new { error = $"unknown address book id '{f["id"]}'" });
        if (f.ContainsKey("external_id")) book.ExternalId = f["external_id"];
        if (f.ContainsKey("device_guid")) book.DeviceGuid = f["device_guid"];
        if (f.ContainsKey("type")) book.Type = f["type"];
        if (bool.TryParse(f["enabled"], out var en)) book.Enabled = en;
        // The add-in reads this reply as a CalendarResponse, i.e. the id under calendar_id.
        return J(new { address_book_id = book.Id, calendar_id = book.Id });
    }
});

// calendar_sync_start/_end and address_book_sync_start/_end: record the signal, answer the settings.
async Task<IResult> SyncSignal(HttpContext c, bool calendar, string kind)
{
    var f = await c.Request.ReadFormAsync();
    string idField = calendar ? "calendar_id" : "address_book_id";
    int? id = ParseInt(f[idField]);
    lock (store)
    {
        object item = calendar
            ? store.Calendar(Acct(c), id) is { } cal ? CalendarItem(cal) : null
            : store.AddressBook(Acct(c), id) is { } book ? AddressBookItem(book) : null;
        if (id == null) return J(new { error = $"unknown {idField} '{f[idField]}'" });
        // An id it does not know is recorded too; its preflight then answers 412.
        item ??= new { id };
        store.SyncSignals.Add(new SyncSignal
        {
            Time = DateTime.UtcNow, Kind = kind, Id = id.Value, DeviceGuid = f["device_guid"], DeviceName = f["device_name"],
            Success = bool.TryParse(f["success"], out var ok) ? ok : null, SyncResult = f["sync_result"],
            StartRangeMs = f["start_range_ms"], EndRangeMs = f["end_range_ms"],
        });
        return calendar ? J(new { calendar = item }) : J(new { address_book = item });
    }
}
foreach (var (kind, calendar) in new[] { ("calendar_sync_start", true), ("calendar_sync_end", true), ("address_book_sync_start", false), ("address_book_sync_end", false) })
    v1.MapPost("/" + kind, (Delegate)((HttpContext c) => SyncSignal(c, calendar, kind)));

// Preflight: the ids whose stored copy is missing or differs in modification time or etag.
List<string> Needed(Dictionary<(int, string), StoredItem> items, int containerId, JsonNode entries)
{
    var needed = new List<string>();
    foreach (var e in entries as JsonArray ?? new JsonArray())
    {
        if (e is not JsonArray row || Str(row.Count > 0 ? row[0] : null) is not { } id) continue;
        string modified = row.Count > 1 ? Str(row[1]) : null, etag = row.Count > 2 ? Str(row[2]) : null;
        if (!items.TryGetValue((containerId, id), out var stored) || stored.ModifiedMs != modified || stored.Etag != etag
            || (items == store.Events && store.TitleEdits.ContainsKey((containerId, id))))
            needed.Add(id);
    }
    return needed;
}

v1.MapPost("/sync_preflight", async (HttpContext c) =>
{
    var b = await ReadJson(c);
    if (Settings.Below(ClientVersion(c, b), settings.MinVersion)) return J(new { status = 418, error = settings.UpdateUrl });
    lock (store)
    {
        var cal = store.Calendar(Acct(c), Int(b?["calendar_id"]));
        if (cal == null) return J(new { status = 412, error = $"calendar {Str(b?["calendar_id"])} is not provisioned" });
        // Calendar events carry etags: a stored etag the device did not send counts as different.
        return J(new { needed = Needed(store.Events, cal.Id, b["entries"]) });
    }
});

v1.MapPost("/address_book_sync_preflight", async (HttpContext c) =>
{
    var b = await ReadJson(c);
    lock (store)
    {
        var book = store.AddressBook(Acct(c), Int(b?["address_book_id"]));
        if (book == null) return J(new { status = 412, error = $"address book {Str(b?["address_book_id"])} is not provisioned" });
        return J(new { needed = Needed(store.Contacts, book.Id, b["entries"]) });
    }
});

v1.MapPost("/sync_upload", async (HttpContext c) =>
{
    var b = await ReadJson(c);
    lock (store)
    {
        var cal = store.Calendar(Acct(c), Int(b?["calendar_id"]));
        if (cal == null) return J(new { status = 412, error = $"calendar {Str(b?["calendar_id"])} is not provisioned" });
        var changes = new Dictionary<string, object>();
        foreach (var entry in b["entries"] as JsonArray ?? new JsonArray())
        {
            if (Str(entry?["local_id"]) is not { } localId) continue;
            var key = (cal.Id, localId);
            store.Events.TryGetValue(key, out var old);
            var stored = new StoredItem
            {
                ContainerId = cal.Id, Id = localId, ModifiedMs = Str(entry["updated_ms"]), Etag = $"etag-{store.NextEtag++}",
                StoredAt = DateTime.UtcNow, Entry = entry.DeepClone(),
            };
            var propertyChanges = new JsonArray(new JsonObject { ["property"] = "etag", ["old"] = old?.Etag, ["new"] = stored.Etag });
            if (store.TitleEdits.Remove(key, out var edit))
            {
                propertyChanges.Add(new JsonObject { ["property"] = "title", ["old"] = Str(entry["title"]), ["new"] = edit.Title });
                stored.Entry["title"] = edit.Title;
            }
            store.Events[key] = stored;
            changes[localId] = new { external_id = localId, property_changes = propertyChanges };
        }
        return J(new { changes = changes.Values.ToList(), upload_id = Str(b["upload_id"]) });
    }
});

v1.MapPost("/address_book_sync_upload", async (HttpContext c) =>
{
    var b = await ReadJson(c);
    lock (store)
    {
        var book = store.AddressBook(Acct(c), Int(b?["address_book_id"]));
        if (book == null) return J(new { status = 412, error = $"address book {Str(b?["address_book_id"])} is not provisioned" });
        int count = 0;
        foreach (var entry in b["entries"] as JsonArray ?? new JsonArray())
        {
            if (Str(entry?["external_id"]) is not { } id) continue;
            store.Contacts[(book.Id, id)] = new StoredItem
            {
                ContainerId = book.Id, Id = id, ModifiedMs = Str(entry["updated_ms"]), StoredAt = DateTime.UtcNow, Entry = entry.DeepClone(),
            };
            count++;
        }
        return J(new { result = $"stored {count} contacts", upload_id = Str(b["upload_id"]) });
    }
});

v1.MapGet("/blob", (string key) =>
{
    lock (store)
        return key != null && store.Blobs.TryGetValue(key, out var text)
            ? Results.Text(text, "text/plain; charset=utf-8")
            : J(new { error = $"no blob '{key}'" }, 404);
});

v1.MapPost("/log_upload", async (HttpContext c) =>
{
    var b = await ReadJson(c);
    lock (store)
    {
        foreach (var line in b?["log_lines"] as JsonArray ?? new JsonArray())
            store.LogLines.Add(new LogLine
            {
                ReceivedAt = DateTime.UtcNow, UserId = Str(b["user_id"]), Session = Str(b["session"]), Client = Str(b["client"]),
                Version = Str(b["version"]), Level = Str(line?["level"]), Text = Str(line?["text"]), Time = Str(line?["time"]),
            });
    }
    return J(new { @continue = settings.LogUploadsContinue });
});

v1.MapPost("/pusher_auth", async (HttpContext c) =>
{
    var a = Acct(c);
    var f = await c.Request.ReadFormAsync();
    string channel = f["channel_name"], socketId = f["socket_id"], deviceGuid = f["device_guid"];
    Device device;
    bool ownDevice;
    lock (store)
    {
        device = deviceGuid != null && store.Devices.TryGetValue(deviceGuid, out var d) && d.UserId == a.UserId ? d : null;
        ownDevice = channel?.StartsWith("private-DEVICE_") == true
            && store.Devices.TryGetValue(channel["private-DEVICE_".Length..], out var target) && target.UserId == a.UserId;
    }
    if (string.IsNullOrEmpty(socketId) || !(ownDevice || channel == $"presence-DEVICES_{a.UserId}"))
        return J(new { error = $"channel '{channel}' is not open to this account" }, 403);
    if (!channel.StartsWith("presence-"))
        return J(new { auth = settings.Sign($"{socketId}:{channel}") });
    string channelData = JsonSerializer.Serialize(new
    {
        user_id = device?.Guid ?? a.UserId.ToString(),
        user_info = new { name = device?.Name ?? a.Name },
    });
    return J(new { auth = settings.Sign($"{socketId}:{channel}:{channelData}"), channel_data = channelData });
});

// The Pusher service.
app.Map("/app/{key}", (HttpContext c, string key) => hub.Handle(c, key));

// For tests and people on this machine (no auth).
app.MapPost("/stub/send", async (HttpContext c) =>
{
    var b = await ReadJson(c);
    string channel = Str(b?["channel"]), ev = Str(b?["event"]);
    if (channel == null || ev == null) return J(new { error = "channel and event are required" }, 400);
    return J(new { channel, @event = ev, delivered = await hub.SendToChannel(channel, ev, b["data"]?.DeepClone() ?? new JsonObject()) });
});

app.MapGet("/stub/events", (string channel, string @event) =>
{
    lock (store)
        return J(new { events = store.ClientEvents.Where(e => (channel == null || e.Channel == channel) && (@event == null || e.Event == @event)).ToList() });
});

app.MapPost("/stub/blob", async (HttpContext c) =>
{
    var b = await ReadJson(c);
    string key = Str(b?["key"]), content = Str(b?["content"]);
    if (string.IsNullOrEmpty(key) || content == null) return J(new { error = "key and content are required" }, 400);
    lock (store) store.Blobs[key] = content;
    return J(new { key, length = content.Length });
});

app.MapPost("/stub/title_edit", async (HttpContext c) =>
{
    var b = await ReadJson(c);
    int? calendarId = Int(b?["calendar_id"]);
    string externalId = Str(b?["external_id"]), title = Str(b?["title"]);
    if (calendarId == null || externalId == null || title == null) return J(new { error = "calendar_id, external_id and title are required" }, 400);
    lock (store)
    {
        if (!store.Calendars.Any(x => x.Id == calendarId)) return J(new { error = $"unknown calendar id {calendarId}" }, 404);
        var edit = new TitleEdit { CalendarId = calendarId.Value, ExternalId = externalId, Title = title, QueuedAt = DateTime.UtcNow };
        store.TitleEdits[(edit.CalendarId, externalId)] = edit;
        return J(new { queued = edit });
    }
});

app.MapGet("/stub/dump", () =>
{
    lock (store)
        return Results.Text(JsonSerializer.Serialize(new
        {
            accounts = settings.Accounts,
            devices = store.Devices.Values,
            calendars = store.Calendars,
            address_books = store.AddressBooks,
            events = store.Events.Values,
            contacts = store.Contacts.Values,
            sync_signals = store.SyncSignals,
            log_lines = store.LogLines,
            blobs = store.Blobs.Keys,
            title_edits = store.TitleEdits.Values,
            client_events = store.ClientEvents,
            sockets = hub.Sockets(),
        }, Store.Json), "application/json");
});

app.Run();

static async Task<JsonNode> ReadJson(HttpContext c)
{
    try { return await JsonNode.ParseAsync(c.Request.Body); }
    catch (JsonException) { return null; }
}

static string Str(JsonNode n) => n is JsonValue v
    ? v.TryGetValue<string>(out var s) ? s : v.ToJsonString()
    : n?.ToJsonString();

static int? Int(JsonNode n) => n is JsonValue v && v.TryGetValue<int>(out var i) ? i : ParseInt(Str(n));

static int? ParseInt(string s) => int.TryParse(s, out var i) ? i : null;
