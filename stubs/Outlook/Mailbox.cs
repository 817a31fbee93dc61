// Stand-in for Outlook's message store (MAPI): the mailbox JSON file that the stand-in Outlook
// (stubs/Outlook) loads, keeps in memory and writes back whole on Save. The format is described in
// the comments of the data classes below; mailbox.sample.json is an example.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace OutlookStandIn
{
    // ---------------------------------------------------------------------------------------
    // The file format. Field names are camelCase; those of items are Outlook's property names.
    // Dates are local times, either absolute ISO ("2025-03-01T09:30", seconds optional) or
    // relative to today ("today 09:00", "today+2 09:30", "today-1 14:00"; a date without a time
    // is midnight). Dates are kept as written; only what Save changes is rewritten (absolute).
    // Fields the stand-in does not know are kept as they are.
    // ---------------------------------------------------------------------------------------

    /// <summary>The whole file.</summary>
    public class MailboxData
    {
        [JsonProperty("_comment")] public string Comment { get; set; }
        /// <summary>Namespace.CurrentProfileName (default "Outlook").</summary>
        public string ProfileName { get; set; }
        /// <summary>Application.Version (default "16.0.0.0").</summary>
        public string Version { get; set; }
        /// <summary>The mailbox owner (Namespace.CurrentUser).</summary>
        public PersonData CurrentUser { get; set; }
        /// <summary>The stores, in order; the first (or the one with "default": true) is the default store.</summary>
        public List<StoreData> Stores { get; set; }
        /// <summary>Other people's folders, reached with CreateRecipient + GetSharedDefaultFolder.</summary>
        public List<SharedData> Shared { get; set; }
        /// <summary>The Exchange directory (the global address list): what GetExchangeUser finds.</summary>
        public List<ExchangeUserData> Directory { get; set; }
        [JsonExtensionData] public IDictionary<string, JToken> Extra { get; set; }
    }

    public class PersonData
    {
        public string Name { get; set; }
        /// <summary>An SMTP address, or an Exchange (X500) address such as "/o=Org/cn=pat".</summary>
        public string Address { get; set; }
        [JsonExtensionData] public IDictionary<string, JToken> Extra { get; set; }
    }

    public class StoreData
    {
        /// <summary>Display name, also the first part of FolderPath: \\Name\Folder.</summary>
        public string Name { get; set; }
        /// <summary>StoreID, and the EntryID of the store's root folder.</summary>
        public string EntryId { get; set; }
        public bool? Default { get; set; }
        public List<FolderData> Folders { get; set; }
        [JsonExtensionData] public IDictionary<string, JToken> Extra { get; set; }
    }

    public class FolderData
    {
        public string Name { get; set; }
        public string EntryId { get; set; }
        /// <summary>"calendar", "contacts", "mail" (default), "tasks", "notes" or "journal": the DefaultItemType.</summary>
        public string Type { get; set; }
        /// <summary>Marks the default folder of its type in the store (otherwise the first top-level one is).</summary>
        public bool? Default { get; set; }
        public List<AppointmentData> Appointments { get; set; }
        public List<ContactData> Contacts { get; set; }
        public List<FolderData> Folders { get; set; }
        [JsonExtensionData] public IDictionary<string, JToken> Extra { get; set; }
    }

    public class AppointmentData
    {
        public string EntryId { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Location { get; set; }
        public string Start { get; set; }
        public string End { get; set; }
        /// <summary>StartTimeZone.Name (default: the machine's time zone). Start and End are local times whatever it says.</summary>
        public string StartTimeZone { get; set; }
        public string CreationTime { get; set; }
        public string LastModificationTime { get; set; }
        /// <summary>OlMeetingStatus with or without "ol": "meeting", "olMeetingCanceled", ... (default nonMeeting).</summary>
        public string MeetingStatus { get; set; }
        /// <summary>OlBusyStatus with or without "ol": "free", "tentative", "busy" (default), "outOfOffice", "workingElsewhere".</summary>
        public string BusyStatus { get; set; }
        public string Categories { get; set; }
        public PersonData Organizer { get; set; }
        /// <summary>The attendees (Recipients); RequiredAttendees is their names joined with "; ".</summary>
        public List<PersonData> Recipients { get; set; }
        /// <summary>EntryIDs of linked contacts (Links).</summary>
        public List<string> Links { get; set; }
        public RecurrenceData Recurrence { get; set; }
        [JsonExtensionData] public IDictionary<string, JToken> Extra { get; set; }
    }

    /// <summary>Start/End of the appointment are those of the first occurrence.</summary>
    public class RecurrenceData
    {
        /// <summary>"daily", "weekly", "monthly" or "yearly".</summary>
        public string Type { get; set; }
        /// <summary>Every Interval days/weeks/months/years (default 1).</summary>
        public int? Interval { get; set; }
        /// <summary>Number of occurrences; or</summary>
        public int? Count { get; set; }
        /// <summary>the last day an occurrence may start on (a date, relative or absolute).</summary>
        public string Until { get; set; }
        /// <summary>Changed occurrences, keyed by occurrence number (0 = the first); written by Save on an occurrence.</summary>
        public SortedDictionary<string, OccurrenceData> Exceptions { get; set; }
        [JsonExtensionData] public IDictionary<string, JToken> Extra { get; set; }
    }

    public class OccurrenceData
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Location { get; set; }
        public string LastModificationTime { get; set; }
        [JsonExtensionData] public IDictionary<string, JToken> Extra { get; set; }
    }

    public class ContactData
    {
        public string EntryId { get; set; }
        /// <summary>Default: FirstName and LastName.</summary>
        public string FullName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string CompanyName { get; set; }
        public string Body { get; set; }
        public string Email1Address { get; set; }
        /// <summary>Default "SMTP", or "EX" when the address is an X500 one (has a '/').</summary>
        public string Email1AddressType { get; set; }
        public string Email2Address { get; set; }
        public string Email2AddressType { get; set; }
        public string Email3Address { get; set; }
        public string Email3AddressType { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string HomeTelephoneNumber { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string HomeAddressPostalCode { get; set; }
        public string BusinessAddressPostalCode { get; set; }
        public string OtherAddressPostalCode { get; set; }
        public string CreationTime { get; set; }
        public string LastModificationTime { get; set; }
        [JsonExtensionData] public IDictionary<string, JToken> Extra { get; set; }
    }

    /// <summary>Another person whose default calendar and contacts this user may open.</summary>
    public class SharedData
    {
        /// <summary>Display name; also the store part of the shared folders' FolderPath.</summary>
        public string Name { get; set; }
        public string Address { get; set; }
        public FolderData Calendar { get; set; }
        public FolderData Contacts { get; set; }
        [JsonExtensionData] public IDictionary<string, JToken> Extra { get; set; }
    }

    public class ExchangeUserData
    {
        /// <summary>AddressEntry.ID (default "EX:" + Address).</summary>
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>The Exchange (X500) address.</summary>
        public string Address { get; set; }
        public string PrimarySmtpAddress { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string JobTitle { get; set; }
        public string CompanyName { get; set; }
        [JsonExtensionData] public IDictionary<string, JToken> Extra { get; set; }
    }

    /// <summary>
    /// A loaded mailbox file: the data, its folder tree, and Save (which writes the whole file back
    /// to the path it came from). Thread-safe for what the object model does.
    /// </summary>
    public class Mailbox
    {
        internal readonly object SyncRoot = new object();
        readonly List<FolderNode> m_storeRoots = new List<FolderNode>();
        readonly List<FolderNode> m_sharedRoots = new List<FolderNode>();

        public string Path { get; private set; }
        public MailboxData Data { get; private set; }

        /// <summary>Raised after Save has written the file (on the saving thread).</summary>
        public event EventHandler Saved;

        static JsonSerializerSettings Settings()
        {
            return new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false, OverrideSpecifiedNames = false } },
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.Indented,
                DateParseHandling = DateParseHandling.None,
            };
        }

        public static Mailbox Load(string path)
        {
            var full = System.IO.Path.GetFullPath(path);
            var data = JsonConvert.DeserializeObject<MailboxData>(File.ReadAllText(full), Settings());
            if (data == null) throw new InvalidDataException("empty mailbox file: " + full);
            return new Mailbox(full, data);
        }

        public Mailbox(string path, MailboxData data)
        {
            Path = path;
            Data = data;
            if (Data.Stores == null) Data.Stores = new List<StoreData>();
            foreach (var store in Data.Stores)
            {
                if (store.Folders == null) store.Folders = new List<FolderData>();
                if (string.IsNullOrEmpty(store.EntryId)) store.EntryId = MakeId("store", store.Name);
                var rootData = new FolderData { Name = store.Name, EntryId = store.EntryId, Type = "mail", Folders = store.Folders };
                m_storeRoots.Add(BuildTree(rootData, null, store.Name, "\\\\" + store.Name));
            }
            foreach (var shared in Data.Shared ?? new List<SharedData>())
            {
                var children = new List<FolderData>();
                var rootData = new FolderData { Name = shared.Name, EntryId = MakeId("shared", shared.Name), Type = "mail", Folders = new List<FolderData>() };
                var root = BuildTree(rootData, null, shared.Name, "\\\\" + shared.Name);
                if (shared.Calendar != null) root.Children.Add(BuildTree(shared.Calendar, root, shared.Name, root.Path + "\\" + (shared.Calendar.Name ?? "Calendar"), "calendar"));
                if (shared.Contacts != null) root.Children.Add(BuildTree(shared.Contacts, root, shared.Name, root.Path + "\\" + (shared.Contacts.Name ?? "Contacts"), "contacts"));
                m_sharedRoots.Add(root);
            }
        }

        FolderNode BuildTree(FolderData data, FolderNode parent, string storeName, string path, string defaultType = "mail")
        {
            if (string.IsNullOrEmpty(data.EntryId)) data.EntryId = MakeId("folder", path);
            var node = new FolderNode(this, data, parent, storeName, path, defaultType);
            int i = 0;
            foreach (var a in data.Appointments ?? new List<AppointmentData>())
                if (string.IsNullOrEmpty(a.EntryId)) a.EntryId = MakeId("item", path + "/" + (i++) + "/" + a.Subject);
            foreach (var c in data.Contacts ?? new List<ContactData>())
                if (string.IsNullOrEmpty(c.EntryId)) c.EntryId = MakeId("item", path + "/" + (i++) + "/" + c.FullName + c.Email1Address);
            foreach (var child in data.Folders ?? new List<FolderData>())
                node.Children.Add(BuildTree(child, node, storeName, path + "\\" + (string.IsNullOrEmpty(child.Name) ? "Folder" : child.Name)));
            return node;
        }

        /// <summary>A stable id for something the file gives none (written back on Save).</summary>
        static string MakeId(string kind, string key)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(kind + ":" + key));
                return "00000000" + BitConverter.ToString(hash).Replace("-", "");
            }
        }

        public string ProfileName { get { return string.IsNullOrEmpty(Data.ProfileName) ? "Outlook" : Data.ProfileName; } }
        public string Version { get { return string.IsNullOrEmpty(Data.Version) ? "16.0.0.0" : Data.Version; } }

        internal IList<FolderNode> StoreRoots { get { return m_storeRoots; } }
        internal IList<FolderNode> SharedRoots { get { return m_sharedRoots; } }

        internal FolderNode DefaultStoreRoot
        {
            get
            {
                if (m_storeRoots.Count == 0) throw OutlookErrors.NotFound("The mailbox file has no store.");
                for (int i = 0; i < Data.Stores.Count; i++)
                    if (Data.Stores[i].Default == true) return m_storeRoots[i];
                return m_storeRoots[0];
            }
        }

        internal StoreData StoreOf(FolderNode root)
        {
            int i = m_storeRoots.IndexOf(root);
            return i < 0 ? null : Data.Stores[i];
        }

        internal IEnumerable<FolderNode> AllFolders(bool includeShared)
        {
            var roots = includeShared ? m_storeRoots.Concat(m_sharedRoots) : m_storeRoots;
            foreach (var root in roots)
                foreach (var node in root.SelfAndDescendants()) yield return node;
        }

        internal FolderNode FindFolder(string entryId)
        {
            if (entryId == null) return null;
            return AllFolders(true).FirstOrDefault(f => string.Equals(f.Data.EntryId, entryId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The default folder of a kind under a root: the top-level one marked default, else the first top-level one, else any.</summary>
        internal static FolderNode DefaultFolder(FolderNode root, string type)
        {
            var top = root.Children.Where(c => c.Type == type).ToList();
            return top.FirstOrDefault(c => c.Data.Default == true) ?? top.FirstOrDefault()
                ?? root.SelfAndDescendants().FirstOrDefault(c => c.Type == type);
        }

        internal SharedData FindShared(string nameOrAddress, out FolderNode root)
        {
            root = null;
            var list = Data.Shared ?? new List<SharedData>();
            for (int i = 0; i < list.Count; i++)
            {
                if (Same(list[i].Name, nameOrAddress) || Same(list[i].Address, nameOrAddress))
                {
                    root = m_sharedRoots[i];
                    return list[i];
                }
            }
            return null;
        }

        internal ExchangeUserData FindDirectoryEntry(string nameOrAddress)
        {
            if (string.IsNullOrEmpty(nameOrAddress)) return null;
            return (Data.Directory ?? new List<ExchangeUserData>()).FirstOrDefault(u =>
                Same(u.Address, nameOrAddress) || Same(u.PrimarySmtpAddress, nameOrAddress) || Same(u.Name, nameOrAddress));
        }

        /// <summary>(folder, contact) pairs of the contact folders; the user's own stores, or shared ones too.</summary>
        internal IEnumerable<KeyValuePair<FolderNode, ContactData>> AllContacts(bool includeShared)
        {
            foreach (var folder in AllFolders(includeShared))
                foreach (var c in folder.Data.Contacts ?? new List<ContactData>())
                    yield return new KeyValuePair<FolderNode, ContactData>(folder, c);
        }

        internal static bool Same(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Writes the whole mailbox back to its file.</summary>
        public void Save()
        {
            lock (SyncRoot)
            {
                var text = JsonConvert.SerializeObject(Data, Settings()) + "\n";
                var tmp = Path + ".tmp";
                File.WriteAllText(tmp, text);
                if (File.Exists(Path)) File.Replace(tmp, Path, null);
                else File.Move(tmp, Path);
            }
            var handler = Saved;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        // ---- dates --------------------------------------------------------------------------

        static readonly Regex Relative = new Regex(@"^\s*today\s*(?:([+-])\s*(\d+))?\s*(?:(\d{1,2}):(\d{2})(?::(\d{2}))?)?\s*$", RegexOptions.IgnoreCase);
        static readonly string[] AbsoluteFormats = { "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF" };

        /// <summary>Reads a date of the file (local time); null or empty gives the fallback.</summary>
        public static DateTime ParseDate(string text, DateTime fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            var m = Relative.Match(text);
            if (m.Success)
            {
                var day = DateTime.Today;
                if (m.Groups[2].Success) day = day.AddDays((m.Groups[1].Value == "-" ? -1 : 1) * int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                if (m.Groups[3].Success)
                    day = day.AddHours(int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)).AddMinutes(int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture));
                if (m.Groups[5].Success) day = day.AddSeconds(int.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture));
                return DateTime.SpecifyKind(day, DateTimeKind.Local);
            }
            DateTime result;
            if (DateTime.TryParseExact(text.Trim(), AbsoluteFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return DateTime.SpecifyKind(result, DateTimeKind.Local);
            DateTimeOffset offset;
            if (DateTimeOffset.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out offset))
                return DateTime.SpecifyKind(offset.LocalDateTime, DateTimeKind.Local);
            throw new InvalidDataException("Unreadable date in the mailbox file: \"" + text + "\" (use 2025-03-01T09:30 or today+2 09:30)");
        }

        /// <summary>How Save writes a date it changed.</summary>
        public static string FormatDate(DateTime local)
        {
            return local.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>The date written for an item with no creation time: fixed, so modification times stay stable.</summary>
        internal static readonly DateTime DefaultCreationTime = new DateTime(2024, 1, 1, 8, 0, 0, DateTimeKind.Local);
    }

    /// <summary>A folder of the loaded tree (store roots and shared roots included).</summary>
    internal class FolderNode
    {
        readonly string m_defaultType;

        public FolderNode(Mailbox mailbox, FolderData data, FolderNode parent, string storeName, string path, string defaultType)
        {
            m_defaultType = defaultType;
            Mailbox = mailbox;
            Data = data;
            Parent = parent;
            StoreName = storeName;
            Path = path;
            Children = new List<FolderNode>();
        }

        public Mailbox Mailbox { get; private set; }
        public FolderData Data { get; private set; }
        public FolderNode Parent { get; private set; }
        public string StoreName { get; private set; }
        public string Path { get; private set; }
        public List<FolderNode> Children { get; private set; }
        public string Type { get { return string.IsNullOrEmpty(Data.Type) ? m_defaultType : Data.Type.Trim().ToLowerInvariant(); } }
        public string Name { get { return string.IsNullOrEmpty(Data.Name) ? System.IO.Path.GetFileName(Path.Replace('\\', '/')) : Data.Name; } }

        public FolderNode Root { get { var n = this; while (n.Parent != null) n = n.Parent; return n; } }

        public IEnumerable<FolderNode> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in Children)
                foreach (var d in c.SelfAndDescendants()) yield return d;
        }
    }

    internal static class OutlookErrors
    {
        // MAPI_E_NOT_FOUND
        public static System.Runtime.InteropServices.COMException NotFound(string message)
        {
            return new System.Runtime.InteropServices.COMException(message, unchecked((int)0x8004010F));
        }

        // E_INVALIDARG, as Outlook answers a filter it cannot parse
        public static System.Runtime.InteropServices.COMException BadFilter(string message)
        {
            return new System.Runtime.InteropServices.COMException(message, unchecked((int)0x80070057));
        }
    }
}
