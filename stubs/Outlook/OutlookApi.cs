// Stand-in for Outlook's object model as NetOffice wraps it (NetOffice.OutlookApi and its Enums):
// part of the stand-in Outlook (stubs/Outlook). Plain objects over a mailbox loaded from a JSON file
// (OutlookStandIn.Mailbox); only the members the Zalnenia add-in calls and the host needs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NetOffice.OutlookApi.Enums;
using OutlookStandIn;

namespace NetOffice.OutlookApi.Enums
{
    public enum OlDefaultFolders
    {
        olFolderCalendar = 9,
        olFolderContacts = 10,
    }

    public enum OlItemType
    {
        olMailItem = 0,
        olAppointmentItem = 1,
        olContactItem = 2,
    }

    public enum OlMeetingStatus
    {
        olNonMeeting = 0,
        olMeeting = 1,
        olMeetingCanceled = 5,
        olMeetingReceivedAndCanceled = 7,
    }

    public enum OlBusyStatus
    {
        olFree = 0,
        olTentative = 1,
        olBusy = 2,
        olOutOfOffice = 3,
        olWorkingElsewhere = 4,
    }
}

namespace NetOffice.OutlookApi
{
    using NetOffice.OfficeApi;

    public class _Application : COMObject
    {
        readonly _NameSpace m_session;
        readonly Explorer m_explorer;

        internal _Application(Mailbox mailbox)
        {
            Mailbox = mailbox;
            m_session = new NameSpace(mailbox);
            m_explorer = new Explorer();
        }

        /// <summary>The loaded mailbox file behind this Outlook (stand-in only).</summary>
        public Mailbox Mailbox { get; private set; }
        public _NameSpace Session { get { return m_session; } }

        /// <summary>Only "MAPI" exists, as in Outlook.</summary>
        public _NameSpace GetNamespace(string Type)
        {
            if (!string.Equals(Type, "MAPI", StringComparison.OrdinalIgnoreCase))
                throw new System.Runtime.InteropServices.COMException("Unknown namespace " + Type, unchecked((int)0x80070057));
            return m_session;
        }

        public Explorer ActiveExplorer() { return m_explorer; }
    }

    /// <summary>Outlook. Make one from a mailbox file with <see cref="Load"/>.</summary>
    public class Application : _Application
    {
        public Application(Mailbox mailbox) : base(mailbox) { }

        /// <summary>Loads the mailbox JSON file at path; Save on items writes back to it.</summary>
        public static Application Load(string path) { return new Application(Mailbox.Load(path)); }
    }

    public class Explorer : COMObject
    {
        readonly CommandBars m_commandBars = new CommandBars();

        public CommandBars CommandBars { get { return m_commandBars; } }
    }

    public class _NameSpace : COMObject
    {
        internal readonly Mailbox MailboxObject;

        internal _NameSpace(Mailbox mailbox)
        {
            MailboxObject = mailbox;
        }

        public string CurrentProfileName { get { return MailboxObject.ProfileName; } }

        /// <summary>The stores' root folders.</summary>
        public _Folders Folders { get { return new _Folders(this, MailboxObject.StoreRoots); } }

        public Store DefaultStore { get { return new Store(this, MailboxObject.DefaultStoreRoot); } }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            return Store.DefaultFolderOf(this, MailboxObject.DefaultStoreRoot, FolderType);
        }

        /// <summary>Any folder of the file (shared ones too); an unknown id throws COMException.</summary>
        public MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null)
        {
            // EntryIDStore is ignored here: the folder is looked up by its entry ID alone across
            // the whole file. Outlook uses a given store ID to choose the store the folder is
            // opened from.
            var node = MailboxObject.FindFolder(EntryIDFolder);
            if (node == null) throw OutlookErrors.NotFound("The operation failed. An object could not be found. (EntryID " + EntryIDFolder + ")");
            return new MAPIFolder(this, node);
        }

        public Recipient CreateRecipient(string RecipientName)
        {
            return new Recipient(this, RecipientName, null);
        }

        /// <summary>
        /// The default calendar or contacts folder of a person of the file's "shared" section, found by
        /// the recipient's name (their name or address); anyone else (or a folder they do not share)
        /// throws COMException.
        /// </summary>
        public MAPIFolder GetSharedDefaultFolder(Recipient Recipient, OlDefaultFolders FolderType)
        {
            FolderNode root;
            var shared = MailboxObject.FindShared(Recipient.Name, out root);
            if (shared == null)
                throw OutlookErrors.NotFound("Outlook does not recognize one or more names. (" + Recipient.Name + ")");
            var node = Mailbox.DefaultFolder(root, Store.TypeOf(FolderType));
            if (node == null)
                throw OutlookErrors.NotFound("Cannot open the shared folder " + FolderType + " of " + shared.Name + ".");
            return new MAPIFolder(this, node);
        }
    }

    public class NameSpace : _NameSpace
    {
        internal NameSpace(Mailbox mailbox) : base(mailbox) { }
    }

    public class _Store : COMObject
    {
        internal readonly _NameSpace SessionObject;
        internal readonly FolderNode Root;

        internal _Store(_NameSpace session, FolderNode root)
        {
            SessionObject = session;
            Root = root;
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) { return DefaultFolderOf(SessionObject, Root, FolderType); }

        internal static MAPIFolder DefaultFolderOf(_NameSpace session, FolderNode root, OlDefaultFolders type)
        {
            var node = Mailbox.DefaultFolder(root, TypeOf(type));
            if (node == null) throw OutlookErrors.NotFound("The store " + root.Name + " has no default folder " + type + ".");
            return new MAPIFolder(session, node);
        }

        internal static string TypeOf(OlDefaultFolders type)
        {
            // Every folder type except the calendar maps to contacts here, so any other cast value
            // gets the contacts folder. Outlook returns the folder of the type asked for.
            return type == OlDefaultFolders.olFolderCalendar ? "calendar" : "contacts";
        }
    }

    public class Store : _Store
    {
        internal Store(_NameSpace session, FolderNode root) : base(session, root) { }
    }

    public class MAPIFolder : COMObject
    {
        readonly _NameSpace m_session;
        internal readonly FolderNode Node;

        internal MAPIFolder(_NameSpace session, FolderNode node)
        {
            m_session = session;
            Node = node;
        }

        public _NameSpace Session { get { return m_session; } }
        public string EntryID { get { return Node.Data.EntryId; } }
        public string Name { get { return Node.Name; } }
        /// <summary>\\Store\Folder\Subfolder</summary>
        public string FolderPath { get { return Node.Path; } }

        /// <summary>The parent folder; for a store's root folder the NameSpace, as in Outlook.</summary>
        public object Parent
        {
            get
            {
                if (Node.Parent == null) return m_session;
                return new MAPIFolder(m_session, Node.Parent);
            }
        }

        public OlItemType DefaultItemType
        {
            get
            {
                switch (Node.Type)
                {
                    case "calendar": return OlItemType.olAppointmentItem;
                    case "contacts": return OlItemType.olContactItem;
                    default: return OlItemType.olMailItem;
                }
            }
        }

        public _Folders Folders { get { return new _Folders(m_session, Node.Children); } }
        public _Items Items { get { return new _Items(m_session, Node); } }
    }

    public class _Folders : COMObject, IEnumerable<MAPIFolder>
    {
        readonly _NameSpace m_session;
        readonly List<FolderNode> m_nodes;

        internal _Folders(_NameSpace session, IEnumerable<FolderNode> nodes)
        {
            m_session = session;
            m_nodes = nodes.ToList();
        }

        public int Count { get { return m_nodes.Count; } }

        public IEnumerator<MAPIFolder> GetEnumerator()
        {
            return m_nodes.Select(n => new MAPIFolder(m_session, n)).ToList().GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// A folder's items. Sort and IncludeRecurrences shape the view that Find/FindNext and enumeration
    /// walk; with IncludeRecurrences a recurring appointment is one item per occurrence.
    /// </summary>
    public class _Items : COMObject, IEnumerable
    {
        readonly _NameSpace m_session;
        readonly FolderNode m_folder;
        string m_sort;
        List<object> m_found;
        int m_foundPos;

        internal _Items(_NameSpace session, FolderNode folder)
        {
            m_session = session;
            m_folder = folder;
        }

        public bool IncludeRecurrences { get; set; }

        /// <summary>Property like "[Start]" or "[FullName]"; ascending (the callers pass false).</summary>
        public void Sort(string Property, object Descending = null)
        {
            // Check the property now, as Outlook does.
            if (string.IsNullOrWhiteSpace(Property)) throw OutlookErrors.BadFilter("Sort needs a property.");
            // Descending is ignored, so the view is ascending even when true is passed. Outlook
            // sorts in descending order when it is true.
            m_sort = Property;
        }

        public object Find(string Filter)
        {
            var test = Restriction.Parse(Filter);
            m_found = View().Where(test).ToList();
            m_foundPos = 0;
            return FindNext();
        }

        public object FindNext()
        {
            if (m_found == null || m_foundPos >= m_found.Count) return null;
            return m_found[m_foundPos++];
        }

        public IEnumerator GetEnumerator() { return View().GetEnumerator(); }

        List<object> View()
        {
            var list = new List<object>();
            lock (m_folder.Mailbox.SyncRoot)
            {
                foreach (var a in m_folder.Data.Appointments ?? new List<AppointmentData>())
                {
                    // Occurrences are expanded whether or not a sort is set. Outlook gives
                    // reliable occurrences under IncludeRecurrences only once the items are sorted
                    // by [Start].
                    if (IncludeRecurrences && a.Recurrence != null)
                    {
                        foreach (var occurrence in Recurrences.Occurrences(a))
                            list.Add(new AppointmentItem(m_session, m_folder, a, occurrence.Key, occurrence.Value));
                    }
                    else list.Add(new AppointmentItem(m_session, m_folder, a, null, DateTime.MinValue));
                }
                foreach (var c in m_folder.Data.Contacts ?? new List<ContactData>())
                    list.Add(new ContactItem(m_session, m_folder, c));
            }
            if (m_sort != null)
            {
                var order = Restriction.SortOrder(m_sort);
                // a stable sort: OrderBy keeps the file order among equals
                list = list.OrderBy(x => x, Comparer<object>.Create(order)).ToList();
            }
            return list;
        }
    }

    public class TimeZone : COMObject
    {
        internal TimeZone(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public class _AppointmentItem : COMObject
    {
        internal readonly _NameSpace SessionObject;
        internal readonly FolderNode Folder;
        internal readonly AppointmentData Data;
        readonly int? m_occurrence;
        readonly DateTime m_occurrenceStart;
        string m_subject;

        internal _AppointmentItem(_NameSpace session, FolderNode folder, AppointmentData data, int? occurrence, DateTime occurrenceStart)
        {
            SessionObject = session;
            Folder = folder;
            Data = data;
            m_occurrence = occurrence;
            m_occurrenceStart = occurrenceStart;
        }

        OccurrenceData Override
        {
            get
            {
                OccurrenceData o = null;
                if (m_occurrence != null && Data.Recurrence != null && Data.Recurrence.Exceptions != null)
                    Data.Recurrence.Exceptions.TryGetValue(m_occurrence.Value.ToString(), out o);
                return o;
            }
        }

        public string EntryID { get { return Data.EntryId; } }

        public string Subject
        {
            get { var e = Override; return m_subject ?? (e != null && e.Subject != null ? e.Subject : Data.Subject) ?? ""; }
            set { m_subject = value ?? ""; }
        }

        public string Body { get { return Data.Body ?? ""; } }
        public string Location { get { return Data.Location ?? ""; } }

        internal DateTime SeriesStart { get { return Mailbox.ParseDate(Data.Start, DateTime.Today); } }

        public DateTime Start { get { return m_occurrence != null ? m_occurrenceStart : SeriesStart; } }

        public DateTime End
        {
            get
            {
                var seriesStart = SeriesStart;
                var duration = Mailbox.ParseDate(Data.End, seriesStart.AddMinutes(30)) - seriesStart;
                return Start + duration;
            }
        }

        public DateTime StartUTC { get { return Start.ToUniversalTime(); } }

        public TimeZone StartTimeZone
        {
            get { return new TimeZone(string.IsNullOrEmpty(Data.StartTimeZone) ? TimeZoneInfo.Local.DisplayName : Data.StartTimeZone); }
        }

        public DateTime CreationTime { get { return Mailbox.ParseDate(Data.CreationTime, Mailbox.DefaultCreationTime); } }

        public DateTime LastModificationTime
        {
            get
            {
                var e = Override;
                if (e != null && !string.IsNullOrEmpty(e.LastModificationTime)) return Mailbox.ParseDate(e.LastModificationTime, CreationTime);
                return Mailbox.ParseDate(Data.LastModificationTime, CreationTime);
            }
        }

        public OlMeetingStatus MeetingStatus { get { return ParseEnum(Data.MeetingStatus, OlMeetingStatus.olNonMeeting); } }
        public OlBusyStatus BusyStatus { get { return ParseEnum(Data.BusyStatus, OlBusyStatus.olBusy); } }
        public string Categories { get { return Data.Categories ?? ""; } }
        public bool IsRecurring { get { return Data.Recurrence != null; } }

        /// <summary>The recipients' names joined with "; ".</summary>
        public string RequiredAttendees
        {
            // All recipients of the file are listed, since the file keeps no recipient type.
            // Outlook's RequiredAttendees names only the recipients marked as required.
            get { return string.Join("; ", (Data.Recipients ?? new List<PersonData>()).Select(r => r.Name ?? r.Address ?? "")); }
        }

        public Recipients Recipients
        {
            get { return new Recipients((Data.Recipients ?? new List<PersonData>()).Select(r => new Recipient(SessionObject, r.Name, r.Address)).ToList()); }
        }

        public Links Links
        {
            get { return new Links((Data.Links ?? new List<string>()).Select(id => new Link(SessionObject, id)).ToList()); }
        }

        /// <summary>The organizer's address entry, or null when the file names none.</summary>
        public AddressEntry GetOrganizer()
        {
            if (Data.Organizer == null) return null;
            return AddressEntry.Resolve(SessionObject, Data.Organizer.Name, Data.Organizer.Address);
        }

        /// <summary>
        /// Keeps what was set and writes the whole mailbox file; LastModificationTime becomes now.
        /// On an occurrence the change is kept for that occurrence only (an exception of the series).
        /// </summary>
        public void Save()
        {
            var mailbox = Folder.Mailbox;
            lock (mailbox.SyncRoot)
            {
                var now = Mailbox.FormatDate(DateTime.Now);
                if (m_occurrence != null)
                {
                    if (Data.Recurrence.Exceptions == null) Data.Recurrence.Exceptions = new SortedDictionary<string, OccurrenceData>(StringComparer.Ordinal);
                    var e = Override;
                    if (e == null) Data.Recurrence.Exceptions[m_occurrence.Value.ToString()] = e = new OccurrenceData();
                    if (m_subject != null) e.Subject = m_subject;
                    e.LastModificationTime = now;
                }
                else
                {
                    if (m_subject != null) Data.Subject = m_subject;
                    Data.LastModificationTime = now;
                }
                m_subject = null;
                mailbox.Save();
            }
        }

        internal static T ParseEnum<T>(string text, T fallback) where T : struct
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            T value;
            var t = text.Trim();
            if (Enum.TryParse(t, true, out value) || Enum.TryParse("ol" + t, true, out value)) return value;
            return fallback;
        }
    }

    public class AppointmentItem : _AppointmentItem
    {
        internal AppointmentItem(_NameSpace session, FolderNode folder, AppointmentData data, int? occurrence, DateTime occurrenceStart)
            : base(session, folder, data, occurrence, occurrenceStart) { }
    }

    public class _ContactItem : COMObject
    {
        internal readonly _NameSpace SessionObject;
        internal readonly FolderNode Folder;
        internal readonly ContactData Data;

        internal _ContactItem(_NameSpace session, FolderNode folder, ContactData data)
        {
            SessionObject = session;
            Folder = folder;
            Data = data;
        }

        public string EntryID { get { return Data.EntryId; } }

        public string FullName { get { return Data.FullName ?? ""; } }

        public string FirstName { get { return Data.FirstName ?? ""; } }
        public string Body { get { return Data.Body ?? ""; } }
        public string Email1Address { get { return Data.Email1Address ?? ""; } }
        public string Email1AddressType { get { return AddressType(Data.Email1Address); } }
        public string Email2Address { get { return Data.Email2Address ?? ""; } }
        public string Email2AddressType { get { return AddressType(Data.Email2Address); } }
        public string Email3Address { get { return Data.Email3Address ?? ""; } }
        public string Email3AddressType { get { return AddressType(Data.Email3Address); } }
        public string MobileTelephoneNumber { get { return Data.MobileTelephoneNumber ?? ""; } }
        public string HomeTelephoneNumber { get { return Data.HomeTelephoneNumber ?? ""; } }
        public string BusinessTelephoneNumber { get { return Data.BusinessTelephoneNumber ?? ""; } }
        public string HomeAddressPostalCode { get { return Data.HomeAddressPostalCode ?? ""; } }
        public string BusinessAddressPostalCode { get { return Data.BusinessAddressPostalCode ?? ""; } }
        public string OtherAddressPostalCode { get { return Data.OtherAddressPostalCode ?? ""; } }
        public DateTime CreationTime { get { return Mailbox.ParseDate(Data.CreationTime, Mailbox.DefaultCreationTime); } }
        public DateTime LastModificationTime { get { return Mailbox.ParseDate(Data.LastModificationTime, CreationTime); } }

        static string AddressType(string address)
        {
            if (string.IsNullOrEmpty(address)) return "";
            return address.IndexOf('/') >= 0 ? "EX" : "SMTP";
        }

        internal bool HasAddress(string address)
        {
            return Mailbox.Same(Data.Email1Address, address) || Mailbox.Same(Data.Email2Address, address) || Mailbox.Same(Data.Email3Address, address);
        }

    }

    public class ContactItem : _ContactItem
    {
        internal ContactItem(_NameSpace session, FolderNode folder, ContactData data) : base(session, folder, data) { }
    }

    public class Recipients : COMObject, IEnumerable<Recipient>
    {
        readonly List<Recipient> m_list;
        internal Recipients(List<Recipient> list) { m_list = list; }

        public int Count { get { return m_list.Count; } }
        public IEnumerator<Recipient> GetEnumerator() { return m_list.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Recipient : COMObject
    {
        readonly _NameSpace m_session;
        readonly string m_name, m_address;
        AddressEntry m_entry;
        bool m_looked;

        internal Recipient(_NameSpace session, string name, string address)
        {
            m_session = session;
            m_name = name;
            m_address = address;
        }

        public string Name { get { return m_name ?? m_address ?? ""; } }

        public string Address
        {
            get
            {
                if (!string.IsNullOrEmpty(m_address)) return m_address;
                var entry = AddressEntry;
                return entry == null ? "" : entry.Address;
            }
        }

        /// <summary>Null when there is no address and no directory entry of that name.</summary>
        public AddressEntry AddressEntry
        {
            get
            {
                if (!m_looked)
                {
                    m_entry = AddressEntry.Resolve(m_session, m_name, m_address);
                    m_looked = true;
                }
                return m_entry;
            }
        }

        public bool Resolve() { return AddressEntry != null; }
    }

    public class AddressEntry : COMObject
    {
        internal readonly _NameSpace SessionObject;

        internal AddressEntry(_NameSpace session, string id, string name, string address)
        {
            SessionObject = session;
            ID = id;
            Name = name;
            Address = address;
        }

        public string ID { get; private set; }
        public string Name { get; private set; }
        public string Address { get; private set; }

        /// <summary>A contact of the user's own contact folders that has this address as one of its e-mails, else null.</summary>
        public virtual _ContactItem GetContact()
        {
            foreach (var pair in SessionObject.MailboxObject.AllContacts(false))
            {
                var contact = new ContactItem(SessionObject, pair.Key, pair.Value);
                if (contact.HasAddress(Address)) return contact;
            }
            return null;
        }

        /// <summary>The directory entry when this is an Exchange user, else null.</summary>
        public virtual ExchangeUser GetExchangeUser() { return null; }

        /// <summary>
        /// What a name/address resolves to: a directory (Exchange) user, or the address as given;
        /// null when nothing.
        /// </summary>
        internal static AddressEntry Resolve(_NameSpace session, string name, string address)
        {
            var mailbox = session.MailboxObject;
            var user = mailbox.FindDirectoryEntry(address) ?? mailbox.FindDirectoryEntry(name);
            if (user != null) return new ExchangeUser(session, user);
            if (string.IsNullOrEmpty(address)) return null;
            var type = address.IndexOf('/') >= 0 ? "EX" : "SMTP";
            return new AddressEntry(session, type + ":" + address.Trim().ToLowerInvariant(), string.IsNullOrEmpty(name) ? address : name, address.Trim());
        }
    }

    public class ExchangeUser : AddressEntry
    {
        readonly ExchangeUserData m_data;

        internal ExchangeUser(_NameSpace session, ExchangeUserData data)
            : base(session, data.Id, data.Name, data.Address)
        {
            m_data = data;
        }

        public string PrimarySmtpAddress { get { return m_data.PrimarySmtpAddress ?? ""; } }
        public string MobileTelephoneNumber { get { return m_data.MobileTelephoneNumber ?? ""; } }
        public string BusinessTelephoneNumber { get { return m_data.BusinessTelephoneNumber ?? ""; } }

        public override _ContactItem GetContact()
        {
            foreach (var pair in SessionObject.MailboxObject.AllContacts(false))
            {
                var contact = new ContactItem(SessionObject, pair.Key, pair.Value);
                if (contact.HasAddress(Address) || contact.HasAddress(m_data.PrimarySmtpAddress)) return contact;
            }
            return null;
        }

        public override ExchangeUser GetExchangeUser() { return this; }
    }

    public class Links : COMObject, IEnumerable<Link>
    {
        readonly List<Link> m_list;
        internal Links(List<Link> list) { m_list = list; }

        public int Count { get { return m_list.Count; } }
        public IEnumerator<Link> GetEnumerator() { return m_list.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Link : COMObject
    {
        readonly _NameSpace m_session;
        readonly string m_entryId;

        internal Link(_NameSpace session, string entryId)
        {
            m_session = session;
            m_entryId = entryId;
        }

        /// <summary>The linked ContactItem (found by EntryID in any contact folder), or null.</summary>
        public object Item
        {
            get
            {
                foreach (var pair in m_session.MailboxObject.AllContacts(true))
                    if (string.Equals(pair.Value.EntryId, m_entryId, StringComparison.OrdinalIgnoreCase))
                        return new ContactItem(m_session, pair.Key, pair.Value);
                return null;
            }
        }
    }
}

namespace OutlookStandIn
{
    /// <summary>Expands a recurrence of the file into occurrences: (occurrence number, start).</summary>
    internal static class Recurrences
    {
        const int MaxOccurrences = 1000;

        public static IEnumerable<KeyValuePair<int, DateTime>> Occurrences(AppointmentData data)
        {
            var r = data.Recurrence;
            var first = Mailbox.ParseDate(data.Start, DateTime.Today);
            int interval = Math.Max(1, r.Interval ?? 1);
            DateTime? until = string.IsNullOrWhiteSpace(r.Until) ? (DateTime?)null : Mailbox.ParseDate(r.Until, first).Date.AddDays(1);
            // A series with neither Count nor Until stops after 1000 occurrences here. With Until
            // set, it stops on reaching the day after Until. In Outlook, a series with no end
            // keeps yielding occurrences under IncludeRecurrences.
            int count = r.Count ?? MaxOccurrences;
            for (int i = 0; i < count; i++)
            {
                DateTime start;
                switch (r.Type)
                {
                    case "daily": start = first.AddDays(i * interval); break;
                    // Each type except "daily" steps by whole weeks, so with Interval 2 the
                    // occurrences fall 0, 14 and 28 days after the first. Monthly or yearly
                    // series, which Outlook repeats by month or year, come out weekly here.
                    default: start = first.AddDays(7 * i * interval); break;
                }
                if (until != null && start >= until.Value) yield break;
                yield return new KeyValuePair<int, DateTime>(i, start);
            }
        }
    }
}
