// Stand-in for Outlook's message store (MAPI): the mailbox JSON file that the stand-in Outlook
// (stubs/Outlook) loads, keeps in memory and writes back whole on Save. The format is described in
// the comments of the data classes below; mailbox.sample.json is an example.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
    // ---------------------------------------------------------------------------------------

    /// <summary>The whole file.</summary>
    public class MailboxData
    {
        [JsonProperty("_comment")] public string Comment { get; set; }
        /// <summary>Namespace.CurrentProfileName (default "Outlook").</summary>
        public string ProfileName { get; set; }
        /// <summary>The stores, in order; the first is the default store.</summary>
        public List<StoreData> Stores { get; set; }
        /// <summary>Other people's folders, reached with CreateRecipient + GetSharedDefaultFolder.</summary>
        public List<SharedData> Shared { get; set; }
        /// <summary>The Exchange directory (the global address list): what GetExchangeUser finds.</summary>
        public List<ExchangeUserData> Directory { get; set; }
    }

    public class PersonData
    {
        public string Name { get; set; }
        /// <summary>An SMTP address, or an Exchange (X500) address such as "/o=Org/cn=pat".</summary>
        public string Address { get; set; }
    }

    public class StoreData
    {
        /// <summary>Display name, also the first part of FolderPath: \\Name\Folder.</summary>
        public string Name { get; set; }
        /// <summary>StoreID, and the EntryID of the store's root folder.</summary>
        public string EntryId { get; set; }
        public List<FolderData> Folders { get; set; }
    }

    public class FolderData
    {
        public string Name { get; set; }
        public string EntryId { get; set; }
        /// <summary>"calendar", "contacts" or anything else (default "mail"): the DefaultItemType.</summary>
        public string Type { get; set; }
        public List<AppointmentData> Appointments { get; set; }
        public List<ContactData> Contacts { get; set; }
        public List<FolderData> Folders { get; set; }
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
    }

    /// <summary>Start/End of the appointment are those of the first occurrence.</summary>
    public class RecurrenceData
    {
        /// <summary>"daily" or "weekly" (default).</summary>
        public string Type { get; set; }
        /// <summary>Every Interval days/weeks (default 1).</summary>
        public int? Interval { get; set; }
        /// <summary>Number of occurrences; or</summary>
        public int? Count { get; set; }
        /// <summary>the last day an occurrence may start on (a date, relative or absolute).</summary>
        public string Until { get; set; }
        /// <summary>Changed occurrences, keyed by occurrence number (0 = the first); written by Save on an occurrence.</summary>
        public SortedDictionary<string, OccurrenceData> Exceptions { get; set; }
    }

    public class OccurrenceData
    {
        public string Subject { get; set; }
        public string LastModificationTime { get; set; }
    }

    public class ContactData
    {
        public string EntryId { get; set; }
        public string FullName { get; set; }
        public string FirstName { get; set; }
        public string Body { get; set; }
        /// <summary>E-mail addresses; their type is "EX" when the address is an X500 one (has a '/'), else "SMTP".</summary>
        public string Email1Address { get; set; }
        public string Email2Address { get; set; }
        public string Email3Address { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string HomeTelephoneNumber { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string HomeAddressPostalCode { get; set; }
        public string BusinessAddressPostalCode { get; set; }
        public string OtherAddressPostalCode { get; set; }
        public string CreationTime { get; set; }
        public string LastModificationTime { get; set; }
    }

    /// <summary>Another person whose default calendar and contacts this user may open.</summary>
    public class SharedData
    {
        /// <summary>Display name; also the store part of the shared folders' FolderPath.</summary>
        public string Name { get; set; }
        public string Address { get; set; }
        public FolderData Calendar { get; set; }
        public FolderData Contacts { get; set; }
    }

    public class ExchangeUserData
    {
        /// <summary>AddressEntry.ID.</summary>
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>The Exchange (X500) address.</summary>
        public string Address { get; set; }
        public string PrimarySmtpAddress { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string BusinessTelephoneNumber { get; set; }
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
            foreach (var store in Data.Stores)
            {
                var rootData = new FolderData { Name = store.Name, EntryId = store.EntryId, Type = "mail", Folders = store.Folders };
                m_storeRoots.Add(BuildTree(rootData, null, "\\\\" + store.Name));
            }
            foreach (var shared in Data.Shared ?? new List<SharedData>())
            {
                var rootData = new FolderData { Name = shared.Name, Type = "mail" };
                var root = BuildTree(rootData, null, "\\\\" + shared.Name);
                if (shared.Calendar != null) root.Children.Add(BuildTree(shared.Calendar, root, root.Path + "\\" + shared.Calendar.Name, "calendar"));
                if (shared.Contacts != null) root.Children.Add(BuildTree(shared.Contacts, root, root.Path + "\\" + shared.Contacts.Name, "contacts"));
                m_sharedRoots.Add(root);
            }
        }

        FolderNode BuildTree(FolderData data, FolderNode parent, string path, string defaultType = "mail")
        {
            var node = new FolderNode(this, data, parent, path, defaultType);
            foreach (var child in data.Folders ?? new List<FolderData>())
                node.Children.Add(BuildTree(child, node, path + "\\" + child.Name));
            return node;
        }

        public string ProfileName { get { return string.IsNullOrEmpty(Data.ProfileName) ? "Outlook" : Data.ProfileName; } }

        internal IList<FolderNode> StoreRoots { get { return m_storeRoots; } }

        internal FolderNode DefaultStoreRoot { get { return m_storeRoots[0]; } }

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

        /// <summary>The default folder of a kind under a root: the first top-level one, or null.</summary>
        internal static FolderNode DefaultFolder(FolderNode root, string type)
        {
            return root.Children.FirstOrDefault(c => c.Type == type);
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

        static readonly Regex Relative = new Regex(@"^\s*today\s*(?:([+-])\s*(\d+))?\s*(?:(\d{1,2}):(\d{2}))?\s*$", RegexOptions.IgnoreCase);
        static readonly string[] AbsoluteFormats = { "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm" };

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
                return DateTime.SpecifyKind(day, DateTimeKind.Local);
            }
            DateTime result;
            if (DateTime.TryParseExact(text.Trim(), AbsoluteFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return DateTime.SpecifyKind(result, DateTimeKind.Local);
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

        public FolderNode(Mailbox mailbox, FolderData data, FolderNode parent, string path, string defaultType)
        {
            m_defaultType = defaultType;
            Mailbox = mailbox;
            Data = data;
            Parent = parent;
            Path = path;
            Children = new List<FolderNode>();
        }

        public Mailbox Mailbox { get; private set; }
        public FolderData Data { get; private set; }
        public FolderNode Parent { get; private set; }
        public string Path { get; private set; }
        public List<FolderNode> Children { get; private set; }
        public string Type { get { return string.IsNullOrEmpty(Data.Type) ? m_defaultType : Data.Type; } }
        public string Name { get { return Data.Name; } }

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
