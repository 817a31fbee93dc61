/*
 * Wraps the server's HTTP API for a client that syncs calendars and address books: it holds login
 * credentials, builds requests against a base URL, and sends form-encoded POSTs, JSON POSTs and
 * GETs whose JSON replies are parsed into the nested response types. Most operations fill a
 * parameter dictionary, call one of the shared transport helpers, and turn a null reply or a
 * non-null Error field into a null result. The helpers follow 302 redirects by calling themselves
 * on the Location header, and they write the shared connection state in StateContainer. A login
 * call must store the username and password first, because CreateRequest attaches Basic
 * credentials only when a username is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Net;

using Newtonsoft.Json;

using Zalnenia.Exceptions;
using Microsoft.Win32;

namespace Zalnenia
{
    /// <summary>
    /// Credentials, user id, session id and the log-upload switch are per instance, but Version and
    /// DeviceType are static and shared by every instance.
    /// </summary>
    public class API
    {
        /// <summary>
        /// Read once when the type is initialized; when set, the Url getter returns it and ignores
        /// m_url, so the Url setter and reset have no visible effect.
        /// </summary>
        static protected string OVERRIDE_URL = Environment.GetEnvironmentVariable("ZALNENIA_API_URL");
        /// <summary>
        /// The session GUID is created per instance and sent with every log upload. Every
        /// construction also rewrites the shared static Version and DeviceType, which go into
        /// request headers and parameters.
        /// </summary>
        public API()
        {
            m_session = Guid.NewGuid().ToString();
            Version = "1.1.9";
            DeviceType = "Outlook";
        }

        public static string PUSHER_KEY = "YOUR_PUSHER_KEY";
        // state
        protected string m_session;
        /// <summary>
        /// Null until Login or LoginAndFetchApiUrl stores them; CreateRequest skips the
        /// Authorization header while m_username is null.
        /// </summary>
        protected string m_username = null;
        protected string m_password = null;
        /// <summary>
        /// -1 means no user id is known yet. IsAuthenticated treats it as logged out, and
        /// PostLogLines sends it as is before login.
        /// </summary>
        protected int m_userId = -1;

        /// <summary>
        /// Field initializers run before the constructor body, so this takes whatever ApiUrl the
        /// StateContainer holds when the instance is created.
        /// </summary>
        protected string m_url = StateContainer.Instance.ApiUrl;

        /// <summary>
        /// Starts true. PostLogLines turns it off when an upload fails or the server replies with
        /// continue false, and only reset turns it back on.
        /// </summary>
        protected bool m_uploadLogs = true;

        public static string Version = null;
        public static string DeviceType = null;
        /// <summary>
        /// True only when both credentials are non-empty and a login has stored a user id other
        /// than -1.
        /// </summary>
        public bool IsAuthenticated()
        {
            return !String.IsNullOrEmpty(m_username) && !String.IsNullOrEmpty(m_password) && (m_userId != -1);
        }

        //
        // [ SERIALIZEABLE TYPES ]
        //
        [Serializable]
        internal class RegisterResponse
        {
            /// <summary>
            /// RegisterResponse is used both as the device object sent to register_device and as
            /// the parsed reply. JsonProperty maps each property to its snake_case JSON key.
            /// </summary>
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("guid")]
            public string Guid { get; set; }
            [JsonProperty("device_type")]
            public string Type { get; set; }
            [JsonProperty("version")]
            public string Version { get; set; }
            /// <summary>
            /// Nullable, so a reply without this key leaves it null rather than 0.
            /// </summary>
            [JsonProperty("auto_sync_every_minutes")]
            public int? AutoSyncEveryMinutes { get; set; }
            [JsonProperty("calendars")]
            public IEnumerable<ServerCalendar> Calendars { get; set; }
            [JsonProperty("address_books")]
            public IEnumerable<ServerAddressBook> AddressBooks { get; set; }
        }

        [Serializable]
        internal class ServerCalendar
        {
            /// <summary>
            /// Server-side calendar settings returned inside the registration reply; nothing in
            /// this class reads them.
            /// </summary>
            [JsonProperty("id")]
            public int Id { get; set; }
            [JsonProperty("type")]
            public string Type { get; set; }
            /// <summary>
            /// The JSON key "title" fills the Name property.
            /// </summary>
            [JsonProperty("title")]
            public string Name { get; set; }
            [JsonProperty("external_id")]
            public string ExternalId { get; set; }
            [JsonProperty("enabled")]
            public bool Enabled { get; set; }
            /// <summary>
            /// The query and index-list values are kept as opaque strings; this class does not
            /// interpret them.
            /// </summary>
            [JsonProperty("device_preflight_query")]
            public string PreflightQuery { get; set; }
            [JsonProperty("device_preflight_hash_field_indexes")]
            public string PreflightHashFieldIndexes { get; set; }
            [JsonProperty("device_upload_query")]
            public string UploadQuery { get; set; }
            /// <summary>
            /// Not nullable, so a missing key deserializes to 0.
            /// </summary>
            [JsonProperty("device_start_time_field_index")]
            public int StartTimeFieldIndex { get; set; }
        }

        [Serializable]
        internal class ServerAddressBook
        {
            [JsonProperty("id")]
            public int Id { get; set; }
            [JsonProperty("type")]
            public string Type { get; set; }
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("external_id")]
            public string ExternalId { get; set; }
            [JsonProperty("enabled")]
            public bool Enabled { get; set; }
        }

        /// <summary>
        /// Contact sub-entries serialized inside ContactEntry when AddressBookSyncUpload posts
        /// contacts.
        /// </summary>
        [Serializable]
        internal class PhoneNumberEntry
        {
            [JsonProperty("phone")]
            public string Phone { get; set; }
            [JsonProperty("phone_type")]
            public string PhoneType { get; set; }
            [JsonProperty("is_primary")]
            public bool IsPrimary { get; set; }
        }

        [Serializable]
        internal class EmailAddressEntry
        {
            [JsonProperty("address")]
            public string Address { get; set; }
            [JsonProperty("address_type")]
            public string AddressType { get; set; }
            [JsonProperty("is_primary")]
            public bool IsPrimary { get; set; }
        }

        [Serializable]
        internal class ContactEntry
        {
            /// <summary>
            /// One contact in the JSON body posted by AddressBookSyncUpload.
            /// </summary>
            [JsonProperty("external_id")]
            public String ExternalId { get; set; }
            [JsonProperty("title")]
            public String Title { get; set; }
            [JsonProperty("notes")]
            public string Notes { get; set; }
            [JsonProperty("zip")]
            public string Zip { get; set; }
            [JsonProperty("phone_numbers")]
            public IEnumerable<PhoneNumberEntry> PhoneNumbers { get; set; }
            [JsonProperty("email_addresses")]
            public IEnumerable<EmailAddressEntry> EmailAddresses { get; set; }
            /// <summary>
            /// Timestamps are carried as strings, so they serialize as JSON strings rather than
            /// numbers.
            /// </summary>
            [JsonProperty("created_ms")]
            public String CreatedMS { get; set; }
            [JsonProperty("updated_ms")]
            public String UpdatedMS { get; set; }
        }

        [Serializable]
        internal class EventEntry
        {
            /// <summary>
            /// One calendar event in the JSON body posted by SyncUpload.
            /// </summary>
            [JsonProperty("local_id")]
            public string LocalId { get; set; }
            [JsonProperty("title")]
            public string Title { get; set; }
            [JsonProperty("location")]
            public string Location { get; set; }
            [JsonProperty("content")]
            public string Content { get; set; }
            [JsonProperty("status")]
            public string Status { get; set; }
            [JsonProperty("attendees")]
            public IEnumerable<Attendee> Attendees { get; set; }
            [JsonProperty("start_ms")]
            public string StartMS { get; set; }
            [JsonProperty("timezone")]
            public string Timezone { get; set; }
            [JsonProperty("end_ms")]
            public string EndMS { get; set; }
            [JsonProperty("created_ms")]
            public String CreatedMS { get; set; }
            [JsonProperty("updated_ms")]
            public String UpdatedMS { get; set; }
            [JsonProperty("is_recurring")]
            public bool IsRecurring { get; set; }
            /// <summary>
            /// The property name already matches its JSON key, so the attribute only makes the
            /// mapping explicit.
            /// </summary>
            [JsonProperty("raw_columns")]
            public List<string> raw_columns { get; set; }
            [JsonProperty("preflight_hash")]
            public string PreflightHash { get; set; }
            [JsonProperty("color_id_on_calendar")]
            public string ColorIdOnCalendar { get; set; }
            [JsonProperty("show_as")]
            public string ShowAs { get; set; }
        }

        [Serializable]
        internal class Attendee
        {
            /// <summary>
            /// Type is always written; the other string fields are left out of the JSON when null
            /// because of NullValueHandling.Ignore.
            /// </summary>
            [JsonProperty("type")]
            public string Type { get; set; }
            [JsonProperty("external_id", NullValueHandling = NullValueHandling.Ignore)]
            public string ExternalId { get; set; }
            [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
            public string Name { get; set; }
            [JsonProperty("email", NullValueHandling = NullValueHandling.Ignore)]
            public string Email { get; set; }
            [JsonProperty("mobile_phone", NullValueHandling = NullValueHandling.Ignore)]
            public string MobilePhone { get; set; }
            [JsonProperty("home_phone", NullValueHandling = NullValueHandling.Ignore)]
            public string HomePhone { get; set; }
            [JsonProperty("work_phone", NullValueHandling = NullValueHandling.Ignore)]
            public string WorkPhone { get; set; }
            /// <summary>
            /// Required is a non-nullable bool, so the Ignore setting never drops it: an attendee
            /// not marked required still serializes as "required": false.
            /// </summary>
            [JsonProperty("required", NullValueHandling = NullValueHandling.Ignore)]
            public bool Required { get; set; }
        }

        [Serializable]
        internal class BaseResponse
        {
            /// <summary>
            /// Callers treat a non-null Error as failure. Status is read only for 412 (provisioning
            /// needed) and 418 (client update needed), and only while Error is set.
            /// </summary>
            [JsonProperty("error")]
            public string Error { get; set; }
            [JsonProperty("status")]
            public int? Status { get; set; }
            [JsonProperty("result")]
            public string Result { get; set; }
        }

        // class used to parse JSON for sync API requests
        [Serializable]
        internal class SyncUploadResponse : BaseResponse
        {
            /// <summary>
            /// Server-reported changes per entry, returned to the caller inside the whole
            /// SyncUploadResponse.
            /// </summary>
            [JsonProperty("changes")]
            public List<Change> Changes { get; set; }
        }

        // class used to parse JSON for sync API requests
        [Serializable]
        internal class AddressBookSyncUploadResponse : BaseResponse
        {
        }


        // class used to parse JSON for sync API requests
        [Serializable]
        internal class Change
        {
            [JsonProperty("external_id")]
            public string ExternalId { get; set; }
            [JsonProperty("property_changes")]
            public List<PropertyChange> PropertyChanges { get; set; }
        }

        // class used to parse JSON for sync API requests
        [Serializable]
        internal class PropertyChange
        {
            [JsonProperty("property")]
            public string Property { get; set; }
            [JsonProperty("old")]
            public string Old { get; set; }
            [JsonProperty("new")]
            public string New { get; set; }
        }

        [Serializable]
        internal class SyncPreflightResponse : BaseResponse
        {
            /// <summary>
            /// Returned unchanged to preflight callers; null if the key is absent.
            /// </summary>
            [JsonProperty("needed")]
            public List<string> EntriesNeeded { get; set; }
        }

        // class used to parse JSON for sync API requests
        [Serializable]
        internal class CalendarResponse : BaseResponse
        {
            /// <summary>
            /// FetchCalendarId, CreateCalendar and UpdateCalendarDetails return this value; a
            /// missing key gives 0.
            /// </summary>
            [JsonProperty("calendar_id")]
            public int CalendarId { get; set; }
            [JsonProperty("name")]
            public int Name { get; set; }
            [JsonProperty("link")]
            public int Link { get; set; }
        }

        //
        // [ SYNC CONFIGURATION RESPONSE types ]
        //

        // class used to parse JSON for sync configuration API requests
        [Serializable]
        internal class CalendarSyncSignalResponse : BaseResponse
        {
            /// <summary>
            /// The calendar record returned by calendar_sync_start and calendar_sync_end.
            /// </summary>
            [JsonProperty("calendar")]
            public CalendarItem Calendar { get; set; }
        }

        [Serializable]
        internal class CalendarItem : BaseResponse
        {
            /// <summary>
            /// Per-calendar sync settings. The window fields are nullable, so keys the server omits
            /// stay null instead of becoming 0.
            /// </summary>
            [JsonProperty("id")]
            public int id { get; set; }
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("link")]
            public string Link { get; set; }
            [JsonProperty("sync_enabled")]
            public bool? SyncEnabled { get; set; }
            [JsonProperty("sync_up_to")]
            public int? SyncUpTo { get; set; }
            [JsonProperty("sync_back_to")]
            public int? SyncBackTo { get; set; }
            [JsonProperty("sync_increment")]
            public int? SyncIncrement { get; set; }
            [JsonProperty("sync_chunk_size")]
            public int? SyncChunkSize { get; set; }

            /// <summary>
            /// String conversion shows the calendar name; null if the reply had no name.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }

        }
        [Serializable]
        internal class CalendarsResponse : BaseResponse
        {
            /// <summary>
            /// Null when the key is missing, which FetchOutlookCalendars passes on as is.
            /// </summary>
            [JsonProperty("calendars")]
            public List<CalendarItem> Calendars { get; set; }
        }

        [Serializable]
        internal class AddressBookResponse : BaseResponse
        {
            /// <summary>
            /// Returned by FetchAddressBookId and CreateAddressBook; a missing key gives 0.
            /// </summary>
            [JsonProperty("address_book_id")]
            public int AddressBookId { get; set; }
        }
        [Serializable]
        internal class AddressBooksResponse : BaseResponse
        {
            [JsonProperty("address_books")]
            public List<AddressBookItem> AddressBooks { get; set; }
        }
        [Serializable]
        internal class AddressBookSyncSignalResponse : BaseResponse
        {
            /// <summary>
            /// The address book record returned by address_book_sync_start and
            /// address_book_sync_end.
            /// </summary>
            [JsonProperty("address_book")]
            public AddressBookItem AddressBook { get; set; }
        }


        [Serializable]
        internal class AddressBookItem : BaseResponse
        {
            [JsonProperty("id")]
            public int id { get; set; }
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("sync_enabled")]
            public bool? SyncEnabled { get; set; }

            /// <summary>
            /// String conversion shows the address book name, or null when none was sent.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }

        // class used to parse JSON for userinfo API requests
        [Serializable]
        internal class UserinfoResponse : BaseResponse
        {
            /// <summary>
            /// Parsed from /v1/userinfo during login; the user id, API URL and update URL are
            /// copied out, and Status 418 triggers the update path.
            /// </summary>
            [JsonProperty("username")]
            public string Username { get; set; }
            [JsonProperty("user_id")]
            public int UserId { get; set; }
            [JsonProperty("api_url")]
            public string ApiUrl { get; set; }
            [JsonProperty("admin")]
            public string Admin { get; set; }
            [JsonProperty("update_available_url")]
            public string UpdateAvailableUrl { get; set; }
            [JsonProperty("upload_logs")]
            public bool? UploadLogs { get; set; }
        }

        [Serializable]
        internal class LogUploadResponse : BaseResponse
        {
            /// <summary>
            /// A missing key deserializes to false, which stops further log uploads.
            /// </summary>
            [JsonProperty("continue")]
            public bool Continue { get; set; }
        }

        [Serializable]
        public class LogLine
        {
            [JsonProperty("level")]
            public string Level { get; set; }
            [JsonProperty("text")]
            public string Text { get; set; }
            [JsonProperty("time")]
            public DateTime Time { get; set; }
        }

        //
        // [ PUBLIC PROPERTIES ]
        //
        public string Url
        {
            get
            {
                // The environment override wins over any URL set through the setter or reset.
                if (API.OVERRIDE_URL != null)
                {
                    return API.OVERRIDE_URL;
                }
                else
                {
                    return m_url;
                }
            }

            set
            {
                // Stored in m_url but masked whenever OVERRIDE_URL is set.
                m_url = value;
            }
        }

        /// <summary>
        /// Set from the userinfo reply on a successful login, or from the Error text when the
        /// server answers with status 418.
        /// </summary>
        public string UpdateAvailableUrl { get; protected set; }

        /// <summary>
        /// Becomes true only on a status 418 reply, right before ClientUpdateNeeded is thrown;
        /// reset clears it.
        /// </summary>
        public bool UpdateRequired { get; protected set; }

        //
        // [ PROTECTED METHODS ]
        //
        protected void reset()
        {
            // Returns the instance to its logged-out state; Logout calls it, and so does a failed
            // userinfo reply. m_session is kept, so later log uploads keep the same session id.
            m_username = null;
            m_password = null;
            m_userId = -1;
            // Re-reads StateContainer's current ApiUrl, which may differ from the one read at
            // construction.
            Url = StateContainer.Instance.ApiUrl;
            UpdateAvailableUrl = null;
            UpdateRequired = false;
            // Re-enables log uploads that an earlier failure or a continue false reply had turned
            // off.
            m_uploadLogs = true;
        }

        //
        // [ PUBLIC METHODS ]
        //

        // login and fetch api url
        public bool LoginAndFetchApiUrl(string username, string password, out string url, out int id, out bool invalidUsernameOrPassword)
        {
            // Credentials must be stored before the request, since CreateRequest reads them to
            // build the Basic Authorization header.
            m_username = username;
            m_password = password;

            // All out parameters get defaults first, so every return path leaves them defined.
            url = null;
            id = -1;
            invalidUsernameOrPassword = false;

            // The ref overload sets the flag only when the server answers HTTP 401; any other
            // failure leaves it false and returns null.
            UserinfoResponse response = GetAndParse<UserinfoResponse>("/v1/userinfo", ref invalidUsernameOrPassword);

            // On 401 this returns without calling reset, so the rejected credentials stay stored.
            if (invalidUsernameOrPassword)
            {
                return false;
            }

            // A null reply resets the instance and returns false, while a status 418 reply throws
            // ClientUpdateNeeded out to the caller.
            if (!processUserInfoResponse(response))
            {
                return false;
            }

            UpdateAvailableUrl = response.UpdateAvailableUrl;

            // The fetched API URL is only handed back; Url is not changed here, so pointing later
            // requests at it is up to the caller.
            url = response.ApiUrl;
            id = response.UserId;
            // Storing the id is what lets IsAuthenticated report true.
            m_userId = id;

            return true;
        }

        public void Logout()
        {
            // Clears credentials, user id, URL and update flags but keeps the session id.
            reset();
        }


        // login
        public bool Login(string username, string password, out bool invalidUsernameOrPassword, out string url)
        {
            // Same flow as LoginAndFetchApiUrl, without handing back the user id: credentials
            // stored first, userinfo fetched, then the reply checked.
            m_username = username;
            m_password = password;

            invalidUsernameOrPassword = false;

            url = null;

            UserinfoResponse response = GetAndParse<UserinfoResponse>("/v1/userinfo", ref invalidUsernameOrPassword);

            if (invalidUsernameOrPassword)
            {
                return false;
            }

            if (!processUserInfoResponse(response))
            {
                return false;
            }

            UpdateAvailableUrl = response.UpdateAvailableUrl;

            url = response.ApiUrl;
            m_userId = response.UserId;

            return true;
        }

        internal bool processUserInfoResponse(UserinfoResponse response)
        {
            // A null reply covers network failures, unparsable bodies and HTTP error statuses
            // other than the 401 the caller already handled.
            if (response == null)
            {
                reset();
                return false;
            }
            else if (response.Status == 418)
            {
                // The Error text is used as the update URL, both for the property and for the
                // exception.
                UpdateAvailableUrl = response.Error;
                UpdateRequired = true;
                throw new ClientUpdateNeeded() { Url = response.Error };
            }

            return true;
        }

        // fetch blob
        internal String FetchBlob(string key)
        {
            // The key is appended as given, without escaping, so it must already be URL-safe. The
            // raw response text is returned unparsed, or null on any failure.
            Zalnenia.Log.debug("API::FetchBlob: " + key);
            return GET("/v1/blob?key=" + key);
        }

        public Int32? FetchAddressBookId(String name)
        {
            Zalnenia.Log.debug("API::FetchAddressBookId: " + name);
            // The name is percent-escaped, so "My Book" is sent as "My%20Book".
            AddressBookResponse response = GetAndParse<AddressBookResponse>("/v1/find_address_book?name=" + Uri.EscapeDataString(name));
            if (response == null)
            {
                return null;
            }
            else if (response.Error != null)
            {
                Zalnenia.Log.debug("API::FetchAddressBookId: error:" + response.Error);
                return null;
            }
            else
            {
                return response.AddressBookId;
            }
        }

        public Int32? CreateAddressBook(String name, string device_guid, string external_id, bool enabled = true)
        {
            Zalnenia.Log.debug("API::CreateAddressBook: Creating:" + name);
            // Form fields for a form-encoded POST; PostAndParse escapes each value and sends null
            // values as empty strings.
            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("name", name);
            data.Add("external_id", external_id);
            data.Add("device_guid", device_guid);
            data.Add("type", "OutlookAddressBook");
            // Written as the literals "true" and "false", whereas bool.ToString would give "True"
            // and "False".
            data.Add("enabled", enabled ? "true" : "false");

            AddressBookResponse response = PostAndParse<AddressBookResponse>("/v1/create_address_book", data);
            if (response == null)
            {
                return null;
            }
            else if (response.Error != null)
            {
                Zalnenia.Log.debug("API::CreateAddressBook: error:" + response.Error);
                return null;
            }
            else
            {
                return response.AddressBookId;
            }
        }

        public Int32? UpdateAddressBookDetails(Int32 id, string device_guid, bool enabled, string external_id)
        {
            // Sends the id with the device guid, enabled flag, external id and Version so the
            // server can update the stored address book.
            Zalnenia.Log.debug("API::UpdateAddressBookDetails: Creating:" + id + ", " + external_id);
            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("id", id.ToString());
            data.Add("external_id", external_id);
            data.Add("enabled", enabled ? "true" : "false");
            data.Add("device_guid", device_guid);
            data.Add("type", "OutlookAddressBook");
            data.Add("version", Version);

            CalendarResponse response = PostAndParse<CalendarResponse>("/v1/update_address_book_details", data);
            if (response == null)
            {
                return null;
            }
            else if (response.Error != null)
            {
                Zalnenia.Log.debug("API::UpdateAddressBookDetails: error:" + response.Error);
                return null;
            }
            else
            {
                return response.CalendarId;
            }
        }

        internal AddressBookItem SignalAddressBookSyncStart(Int32 address_book_id, string device_guid, string device_name)
        {
            // Tells the server a device has begun syncing this address book and returns the
            // server's current record for it, or null on any failure.
            Zalnenia.Log.debug("API::SignalAddressBookSyncStart: " + address_book_id.ToString());

            // POST: /v1/address_book_sync_start
            // PARAMETERS: address_book_id, device_guid, device_name

            Dictionary<string, string> data = new Dictionary<string, string>();
            // Numeric ids are sent as decimal strings, since form posts carry only string values.
            data.Add("address_book_id", address_book_id.ToString());
            data.Add("device_guid", device_guid);
            data.Add("device_name", device_name);
            data.Add("version", Version);
            data.Add("device_type", API.DeviceType);

            AddressBookSyncSignalResponse response = PostAndParse<AddressBookSyncSignalResponse>("/v1/address_book_sync_start", data);
            if (response == null)
            {
                return null;
            }
            else if (response.Error != null)
            {
                Zalnenia.Log.debug("API::SignalAddressBookSyncStart: error:" + response.Error);
                return null;
            }
            else
            {
                return response.AddressBook;
            }
        }

        internal AddressBookItem SignalAddressBookSyncEnd(Int32 address_book_id, string device_guid, string device_name,
            bool success, string result)
        {
            // Reports the result of an address book sync. It mirrors the start call and adds the
            // success flag and the result text.
            Zalnenia.Log.debug("API::SignalAddressBookSyncEnd: " + address_book_id + ", " + result);

            // POST: /v1/address_book_sync_end
            // PARAMETERS: address_book_id, success, result, device_guid, device_name

            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("address_book_id", address_book_id.ToString());
            // bool.ToString produces "True" or "False", capitalized, unlike the lowercase enabled
            // values in the create and update calls.
            data.Add("success", success.ToString());
            // The result goes under the key sync_result; a null result is sent as an empty value.
            data.Add("sync_result", result);
            data.Add("device_guid", device_guid);
            data.Add("device_name", device_name);
            data.Add("version", Version);
            data.Add("device_type", API.DeviceType);

            AddressBookSyncSignalResponse response = PostAndParse<AddressBookSyncSignalResponse>("/v1/address_book_sync_end", data);
            if (response == null)
            {
                return null;
            }
            else if (response.Error != null)
            {
                Zalnenia.Log.debug("API::SignalAddressBookSyncEnd: error:" + response.Error);
                return null;
            }
            else
            {
                return response.AddressBook;
            }
        }

        internal CalendarItem SignalCalendarSyncStart(Int32 calendar_id, string device_guid, string device_name)
        {
            // Tells the server a calendar sync is starting; the returned CalendarItem carries the
            // server's sync window and chunk settings.
            Zalnenia.Log.debug("API::SignalCalendarSyncStart: " + calendar_id.ToString());

            // POST: /v1/calendar_sync_start
            // PARAMETERS: calendar_id, device_guid, device_name

            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("calendar_id", calendar_id.ToString());
            data.Add("device_guid", device_guid);
            data.Add("device_name", device_name);
            data.Add("version", Version);
            data.Add("device_type", API.DeviceType);

            CalendarSyncSignalResponse response = PostAndParse<CalendarSyncSignalResponse>("/v1/calendar_sync_start", data);
            if (response == null)
            {
                return null;
            }
            else if (response.Error != null)
            {
                Zalnenia.Log.debug("API::SignalCalendarSyncStart: error:" + response.Error);
                return null;
            }
            else
            {
                return response.Calendar;
            }
        }

        internal CalendarItem SignalCalendarSyncEnd(Int32 calendar_id, string device_guid, string device_name,
            bool success, string result, DateTime? start_range, DateTime? end_range)
        {
            // Reports the result of a calendar sync, with the optional date range that was
            // covered.
            Zalnenia.Log.debug("API::SignalCalendarSyncEnd: " + calendar_id + ", " + result);

            // POST: /v1/calendar_sync_end
            // PARAMETERS: calendar_id, success, result, device_guid, device_name

            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("calendar_id", calendar_id.ToString());
            data.Add("success", success.ToString());
            data.Add("sync_result", result);
            data.Add("device_guid", device_guid);
            data.Add("device_name", device_name);
            data.Add("version", Version);
            data.Add("device_type", API.DeviceType);

            // A range bound that is null is left out entirely, so the server receives no key for
            // it rather than an empty value.
            if (start_range.HasValue)
            {
                data.Add("start_range_ms", Utilities.DateToMSString(start_range.Value));
            }
            if (end_range.HasValue)
            {
                data.Add("end_range_ms", Utilities.DateToMSString(end_range.Value));
            }

            CalendarSyncSignalResponse response = PostAndParse<CalendarSyncSignalResponse>("/v1/calendar_sync_end", data);
            if (response == null)
            {
                return null;
            }
            else if (response.Error != null)
            {
                Zalnenia.Log.debug("API::SignalCalendarSyncEnd: error:" + response.Error);
                return null;
            }
            else
            {
                return response.Calendar;
            }
        }

        internal List<CalendarItem> FetchOutlookCalendars()
        {
            Zalnenia.Log.debug("API::FetchOutlookCalendars");
            // Asks only for calendars of type OutlookCalendar. The caller gets null on failure,
            // which differs from an empty list.
            CalendarsResponse response = GetAndParse<CalendarsResponse>("/v1/calendars?type=OutlookCalendar");
            if (response == null)
            {
                return null;
            }
            else if (response.Error != null)
            {
                Zalnenia.Log.debug("API::FetchCalendars: error:" + response.Error);
                return null;
            }
            else
            {
                return response.Calendars;
            }
        } 

        internal List<AddressBookItem> FetchOutlookAddressBooks()
        {
            Zalnenia.Log.debug("API::FetchOutlookAddressBooks");
            // Filtered by type OutlookAddressBook; null on failure, or when the reply lacks the
            // address_books key.
            AddressBooksResponse response = GetAndParse<AddressBooksResponse>("/v1/address_books?type=OutlookAddressBook");
            if (response == null)
            {
                return null;
            }
            else if (response.Error != null)
            {
                Zalnenia.Log.debug("API::FetchAddressBooks: error:" + response.Error);
                return null;
            }
            else
            {
                return response.AddressBooks;
            }
        }
        // find calendar
        public Int32? FetchCalendarId(String link)
        {
            Zalnenia.Log.debug("API::FetchCalendarId: " + link);
            // GET: /v1/find_calendar?link=<link>
            CalendarResponse response = GetAndParse<CalendarResponse>("/v1/find_calendar?link=" + Uri.EscapeDataString(link));
            if (response == null)
            {
                return null;
            }
            else if (response.Error != null)
            {
                Zalnenia.Log.debug("API::FetchCalendarId: error:" + response.Error);
                return null;
            }
            else
            {
                return response.CalendarId;
            }
        }

        // create calendar
        public Int32? CreateCalendar(String link, String title, string external_id, string device_guid, bool enabled = true)
        {
            // Registers a new calendar under this device and returns the id the server assigned,
            // or null on failure or error.
            Zalnenia.Log.debug("API::CreateCalendar: Creating:" + link + ", " + title);
            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("link", link);
            data.Add("title", title);
            data.Add("external_id", external_id);
            data.Add("device_guid", device_guid);
            data.Add("type", "OutlookCalendar");
            data.Add("version", Version);
            data.Add("enabled", enabled ? "true" : "false");

            CalendarResponse response = PostAndParse<CalendarResponse>("/v1/create_calendar", data);
            if (response == null)
            {
                return null;
            }
            else if (response.Error != null)
            {
                Zalnenia.Log.debug("API::CreateCalendar: error:" + response.Error);
                return null;
            }
            else
            {
                return response.CalendarId;
            }
        }

        // update calendar details
        public Int32? UpdateCalendarDetails(Int32 id, string device_guid, bool enabled, string external_id)
        {
            // Updates the server's record for calendar id with the device, enabled flag and
            // external id; returns the calendar_id from the reply, or null.
            Zalnenia.Log.debug("API::UpdateCalendarDetails: Creating:" + id + ", " + external_id);
            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("id", id.ToString());
            data.Add("external_id", external_id);
            data.Add("enabled", enabled ? "true" : "false");
            data.Add("device_guid", device_guid);
            data.Add("type", "OutlookCalendar");
            data.Add("version", Version);

            CalendarResponse response = PostAndParse<CalendarResponse>("/v1/update_calendar_details", data);
            if (response == null)
            {
                return null;
            }
            else if (response.Error != null)
            {
                Zalnenia.Log.debug("API::UpdateCalendarDetails: error:" + response.Error);
                return null;
            }
            else
            {
                return response.CalendarId;
            }
        }

        // sync preflight
        public List<string> SyncPreflight(Int32 calendarId, DateTime start, DateTime end, List<List<string>> entries)
        {
            // entries must be non-null, since its Count is read here before any request is made.
            Zalnenia.Log.debug("API::SyncPreflight: " + calendarId + ", " + start.ToString() + ", " + end.ToString() + ", " + entries.Count);

            // POST: /v1/sync_preflight
            // PARAMETERS: calendar_id, start_time_in_ms, end_time_in_ms, entries
            Dictionary<string, object> data = new Dictionary<string, object>();
            // The JSON body keeps typed values: calendar_id becomes a JSON number, while the times
            // go through Utilities.DateToMSString.
            data.Add("calendar_id", calendarId);
            data.Add("start_time_ms", Utilities.DateToMSString(start));
            data.Add("end_time_ms", Utilities.DateToMSString(end));
            // Serialized as a JSON array of string arrays, one inner array per local entry.
            data.Add("entries", entries);
            data.Add("version", Version);


            SyncPreflightResponse response = PostJSONAndParse<SyncPreflightResponse>("/v1/sync_preflight", data);
            if (response == null)
            {
                return null;
            }
            else if (response.Error != null)
            {
                Zalnenia.Log.debug("API::SyncPreflightError: error:" + response.Error);
                // Status is examined only when Error is set. A 412 means the calendar must be
                // provisioned and raises CalendarProvisioningNeededException.
                if (response.Status.HasValue && response.Status.Value == 412)
                {
                    throw new CalendarProvisioningNeededException();
                }
                else if (response.Status == 418)
                {
                    UpdateAvailableUrl = response.Error;
                    UpdateRequired = true;
                    throw new ClientUpdateNeeded() { Url = response.Error };
                }
                // Any other error status yields null, the same as a transport failure.
                return null;
            }
            else
            {
                return response.EntriesNeeded;
            }
        }

        // sync upload
        internal SyncUploadResponse SyncUpload(Int32 calendarId, List<EventEntry> entries)
        {
            // Calendar id and current tick count are joined with no separator: id 42 with
            // 637000000000000000 ticks gives "42637000000000000000". The same value is logged
            // before and after the call and sent to the server.
            string uploadId = calendarId.ToString() + System.DateTime.Now.Ticks;
            Zalnenia.Log.debug("API::SyncUpload: " + calendarId + ", " + entries.Count + "  upload_id: " + uploadId);

            // POST: /v1/sync_upload
            // PARAMETERS: calendar_id, entries

            Dictionary<string, object> data = new Dictionary<string, object>();
            data.Add("calendar_id", calendarId);
            data.Add("entries", entries);
            data.Add("version", Version);
            data.Add("upload_id", uploadId);

            SyncUploadResponse response = PostJSONAndParse<SyncUploadResponse>("/v1/sync_upload", data);
            Zalnenia.Log.debug("API::SyncUpload: responded upload_id: " + uploadId);
            if (response == null)
            {
                return null;
            }
            else if (response.Error != null)
            {
                Zalnenia.Log.debug("API::SyncUpload: error:" + response.Error);
                return null;
            }
            else
            {
                // The whole response is returned, not just Changes, so callers can read the
                // per-entry property changes.
                return response;
            }
        }

        // sync preflight
        public List<string> AddressBookSyncPreflight(Int32 addressBookid, string start, string end, List<List<string>> entries)
        {
            // Contacts are windowed by the full-name letters start and end rather than by dates;
            // entries must be non-null.
            Zalnenia.Log.debug("API::AddressBookSyncPreflight: " + addressBookid + ", " + start + ", " + end + ", " + entries.Count);

            // POST: /v1/address_book_sync_preflight
            // PARAMETERS: address_book_id, start_full_name_letter, end_full_name_letter, entries
            Dictionary<string, object> data = new Dictionary<string, object>();
            data.Add("address_book_id", addressBookid);
            data.Add("start_full_name_letter", start);
            data.Add("end_full_name_letter", end);
            data.Add("entries", entries);

            SyncPreflightResponse response = PostJSONAndParse<SyncPreflightResponse>("/v1/address_book_sync_preflight", data);
            if (response == null)
            {
                return null;
            }
            else if (response.Error != null)
            {
                Zalnenia.Log.debug("API::AddressBookSyncPreflight: error:" + response.Error);
                // Only 412 is mapped to an exception here
                // (AddressBookProvisioningNeededException); unlike calendar preflight, a 418
                // yields null.
                if (response.Status.HasValue && response.Status.Value == 412)
                {
                    throw new AddressBookProvisioningNeededException();
                }
                return null;
            }
            else
            {
                return response.EntriesNeeded;
            }
        }

        // sync upload
        internal AddressBookSyncUploadResponse AddressBookSyncUpload(Int32 addressBookId, List<ContactEntry> entries)
        {
            // Built the same way as in SyncUpload: address book id followed directly by the tick
            // count.
            string uploadId = addressBookId.ToString() + System.DateTime.Now.Ticks;
            Zalnenia.Log.debug("API::AddressBookSyncUpload: " + addressBookId + ", " + entries.Count + "  upload_id: " + uploadId);

            // POST: /v1/address_book_sync_upload
            // PARAMETERS: address_book_id, entries

            Dictionary<string, object> data = new Dictionary<string, object>();
            data.Add("address_book_id", addressBookId);
            data.Add("entries", entries);
            data.Add("upload_id", uploadId);

            AddressBookSyncUploadResponse response = PostJSONAndParse<AddressBookSyncUploadResponse>("/v1/address_book_sync_upload", data);
            Zalnenia.Log.debug("API::AddressBookSyncUpload: responded upload_id: " + uploadId);
            if (response == null)
            {
                return null;
            }
            else if (response.Error != null)
            {
                Zalnenia.Log.debug("API::AddressBookSyncUpload: error:" + response.Error);
                return null;
            }
            else
            {
                // The whole response is returned; it carries only the base error, status and
                // result fields.
                return response;
            }
        }


        public void PostLogLines(IEnumerable<LogLine> logLines)
        {
            // Once uploads are switched off, every call does nothing until reset runs.
            if (m_uploadLogs)
            {
                Dictionary<string, object> data = new Dictionary<string, object>();
                data.Add("log_lines", logLines);
                data.Add("session", m_session);
                data.Add("version", Version);
                // Sent as -1 when no login has stored a user id.
                data.Add("user_id", m_userId);
                data.Add("client", "outlook");

                LogUploadResponse response = PostJSONAndParse<LogUploadResponse>("/v1/log_upload", data);
                // Any transport or parse failure stops further uploads, and so does a reply whose
                // continue is false or missing.
                if (response == null)
                {
                    m_uploadLogs = false;
                }
                else
                {
                    m_uploadLogs = response.Continue;
                }
            }
        }

        /// <summary>
        /// Posts a form body to pusher_auth with a separate WebClient and returns the raw response
        /// text. Any exception is logged and yields null, and the connection state is left
        /// unchanged.
        /// </summary>
        public string PusherAuthentication(string channelName, String socketId, string deviceGuid)
        {
            string zalneniaPusherSession = null;

            try
            {
                using (WebClient zalneniaPusherClient = new WebClient())
                {
                    String body = String.Format("channel_name={0}&socket_id={1}&device_guid={2}", channelName, socketId, deviceGuid);

                    // Unlike CreateRequest, the Basic header is added here without checking
                    // whether a user is logged in or comparing origins.
                    string authInfo = m_username + ":" + m_password;
                    authInfo = Convert.ToBase64String(Encoding.Default.GetBytes(authInfo));
                    zalneniaPusherClient.Headers[HttpRequestHeader.Authorization] = "Basic " + authInfo;
                    zalneniaPusherClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";

                    zalneniaPusherSession = zalneniaPusherClient.UploadString(this.Url + "/v1/pusher_auth", "POST", body);
                }

                return zalneniaPusherSession;
            }
            catch (Exception e)
            {
                Log.debug("Unable to fetch pusher authentication token: " + e.ToString());
                return null;
            }
        }

        internal RegisterResponse RegisterDevice(string name, string guid, string type, string version)
        {
            // The device fields are wrapped under the key "device". The unset list and interval
            // properties serialize as JSON nulls, since the default serializer writes null values.
            API.RegisterResponse device = new RegisterResponse();
            device.Name = name;
            device.Guid = guid;
            device.Type = type;
            device.Version = version;

            Dictionary<string, object> data = new Dictionary<string, object>();
            data.Add("device", device);

            // The reply is returned without checking Error; null only when the request or the
            // parse fails.
            RegisterResponse response = PostJSONAndParse<RegisterResponse>("/v1/register_device", data);

            return response;
        }

        //
        // [ PROTECTED METHODS ]
        //

        protected bool IsRedirect(WebResponse response)
        {
            // Only 302 Found counts as a redirect; other 3xx responses are read and parsed like
            // ordinary replies.
            if (response is HttpWebResponse)
            {
                HttpWebResponse webResponse = (HttpWebResponse)response;
                return webResponse.StatusCode == HttpStatusCode.Found;
            }

            return false;
        }

        protected string GetNewUrl(WebResponse response)
        {
            // The Location value may be absolute or relative; CreateRequest prefixes Url unless it
            // starts with "http", so "/v1/x" becomes Url + "/v1/x".
            return response.Headers[HttpResponseHeader.Location];
        }

        protected T PostJSONAndParse<T>(string path, object data)
        {
            // CreateRequest sets a text/plain content type that the JSON content type set below
            // replaces.
            HttpWebRequest request = CreateRequest(path);

            // Every helper sends this header together with the client version.
            request.Headers["X-NOERRORS"] = "please";
            request.Headers["X-CLIENT-VERSION"] = Version;
            request.Method = "POST";
            request.ContentType = "application/json; charset=UTF-8";

            try
            {
                // Serialization happens inside the try, so a payload that cannot be serialized
                // returns default(T) instead of throwing.
                byte[] byteArray = null;
                using (var strWriter = new StringWriter())
                {
                    JsonSerializer json = new JsonSerializer();
                    json.Serialize(strWriter, data);
                    byteArray = Encoding.UTF8.GetBytes(strWriter.ToString());
                }
                // The length is the UTF-8 byte count, not the character count; "é" adds two bytes.
                request.ContentLength = byteArray.Length;

                // get request stream
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(byteArray, 0, byteArray.Length);
                }

                // parse response
                using (WebResponse response = request.GetResponse())
                {
                    // Set as soon as any response arrives, including a redirect.
                    StateContainer.Instance.ZalneniaConnectionState = "CONNECTED";
                    if (IsRedirect(response))
                    {
                        Zalnenia.Log.debug("API::PostJSONAndParse: Redirected to: " + GetNewUrl(response));
                        // The same data is serialized again for the new location; CreateRequest
                        // re-checks the origin before attaching credentials.
                        return PostJSONAndParse<T>(GetNewUrl(response), data);
                    }

                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        String json = reader.ReadToEnd();
                        // A body of "null" or an empty body yields default(T), which callers
                        // handle as a failed request.
                        return JsonConvert.DeserializeObject<T>(json);
                    }
                }
            }
            catch (WebException ex)
            {
                // HTTP error statuses and network failures land here. The error body is logged and
                // the connection state updated, and the caller receives default(T).
                Zalnenia.Log.debug("API::GetAndParse: WebException: " + ex.ToString());
                logWebException(ex);
                setConnectionStateOnWebException(ex);
                return default(T);
            }
            catch (Exception ex)
            {
                // Non-web errors such as JSON parse failures also return default(T), but leave the
                // connection state unchanged.
                Zalnenia.Log.debug("API::GetAndParse: Exception: " + ex.ToString());
                return default(T);
            }
        }

        protected HttpStatusCode getStatusCode(WebException webException)
        {
            if ((webException.Response != null) && webException.Response is HttpWebResponse)
            {
                HttpWebResponse webResponse = (HttpWebResponse)webException.Response;
                return webResponse.StatusCode;
            }

            // Unused (306) serves as a marker for a WebException with no HTTP response, such as a
            // DNS failure or a timeout.
            return HttpStatusCode.Unused;
        }

        protected void logWebException(WebException webException)
        {
            // Reading the error body here consumes the response stream, so later code cannot read
            // it again.
            if ((webException.Response != null) && (webException.Response is HttpWebResponse))
            {
                HttpWebResponse webResponse = (HttpWebResponse)webException.Response;
                Log.debug("   Status Code:" + webResponse.StatusCode);
                using (Stream stream = webResponse.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        String content = reader.ReadToEnd();
                        Log.debug("   Content:" + content);
                    }
                }
            }
        }

        protected T PostAndParse<T>(string path, Dictionary<string, string> data)
        {
            HttpWebRequest request = CreateRequest(path);

            request.Headers["X-NOERRORS"] = "please";
            request.Headers["X-CLIENT-VERSION"] = Version;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";

            // Built before the try, so a null dictionary throws to the caller instead of becoming
            // default(T).
            StringBuilder dataToSendSB = new StringBuilder();
            foreach (string key in data.Keys)
            {
                if (dataToSendSB.Length > 0)
                {
                    dataToSendSB.Append("&");
                }
                // Keys are sent unescaped and values escaped, with null as empty: name "A B" and
                // enabled "true" give "name=A%20B&enabled=true".
                dataToSendSB.Append(key + "=" + Uri.EscapeDataString(data[key] ?? String.Empty));
            }

            byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(dataToSendSB.ToString());
            request.ContentLength = byteArray.Length;

            try
            {
                // get request stream
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(byteArray, 0, byteArray.Length);
                }

                // parse response
                using (WebResponse response = request.GetResponse())
                {
                    StateContainer.Instance.ZalneniaConnectionState = "CONNECTED";
                    if (IsRedirect(response))
                    {
                        Zalnenia.Log.debug("API::PostAndParse: Redirected to: " + GetNewUrl(response));
                        // The same form data is posted again to the redirect target.
                        return PostAndParse<T>(GetNewUrl(response), data);
                    }

                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        String json = reader.ReadToEnd();
                        return JsonConvert.DeserializeObject<T>(json);
                    }
                }
            }
            catch (WebException ex)
            {
                Zalnenia.Log.debug("API::PostAndParse: WebException: " + ex.ToString());
                logWebException(ex);
                setConnectionStateOnWebException(ex);
                return default(T);
            }
            catch (Exception ex)
            {
                Zalnenia.Log.debug("API::PostAndParse: Exception: " + ex.ToString());
                return default(T);
            }
        }

        /// <summary>
        /// Same request flow as GetAndParse, but returns the raw body text, or null on any failure.
        /// </summary>
        protected string GET(string path)
        {
            HttpWebRequest request = CreateRequest(path);

            request.Method = "GET";
            request.Headers["X-NOERRORS"] = "please";
            request.Headers["X-CLIENT-VERSION"] = Version;
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    StateContainer.Instance.ZalneniaConnectionState = "CONNECTED";
                    if (IsRedirect(response))
                    {
                        Zalnenia.Log.debug("API::GetAndParse: Redirected to: " + GetNewUrl(response));
                        // Follows the 302 with a new GET; each hop re-checks the origin before
                        // sending credentials.
                        return GET(GetNewUrl(response));
                    }

                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (WebException ex)
            {
                Zalnenia.Log.debug("API::GetAndParse: WebException: " + ex.ToString());
                logWebException(ex);
                setConnectionStateOnWebException(ex);
                return null;
            }
            catch (Exception ex)
            {
                Zalnenia.Log.debug("API::GetAndParse: Exception: " + ex.ToString());
                return null;
            }
        }

        protected T GetAndParse<T>(string path)
        {
            HttpWebRequest request = CreateRequest(path);

            request.Method = "GET";
            request.Headers["X-NOERRORS"] = "please";
            request.Headers["X-CLIENT-VERSION"] = Version;
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    StateContainer.Instance.ZalneniaConnectionState = "CONNECTED";
                    if (IsRedirect(response))
                    {
                        Zalnenia.Log.debug("API::GetAndParse: Redirected to: " + GetNewUrl(response));
                        // Same GET flow as the ref overload, without reporting a 401 to the
                        // caller.
                        return GetAndParse<T>(GetNewUrl(response));
                    }

                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        String json = reader.ReadToEnd();
                        return JsonConvert.DeserializeObject<T>(json);
                    }
                }
            }
            catch (WebException ex)
            {
                Zalnenia.Log.debug("API::GetAndParse: WebException: " + ex.ToString());
                logWebException(ex);
                setConnectionStateOnWebException(ex);
                return default(T);
            }
            catch (Exception ex)
            {
                Zalnenia.Log.debug("API::GetAndParse: Exception: " + ex.ToString());
                return default(T);
            }
        }

        protected void setConnectionStateOnWebException(WebException webException)
        {
            // A 401 marks the state UNAUTHORIZED. Any other failure status, including
            // ProtocolError for responses such as 500, marks it DISCONNECTED.
            if (getStatusCode(webException) == HttpStatusCode.Unauthorized)
            {
                StateContainer.Instance.ZalneniaConnectionState = "UNAUTHORIZED";
            }
            else if (webException.Status != WebExceptionStatus.Success)
            {
                StateContainer.Instance.ZalneniaConnectionState = "DISCONNECTED";
            }
        }

        /// <summary>
        /// The flag is only ever set to true, never cleared, so callers must initialize it to
        /// false, as both login methods do.
        /// </summary>
        protected T GetAndParse<T>(string path, ref bool unauthorized)
        {
            HttpWebRequest request = CreateRequest(path);

            request.Method = "GET";
            request.Headers["X-NOERRORS"] = "please";
            request.Headers["X-CLIENT-VERSION"] = Version;
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    StateContainer.Instance.ZalneniaConnectionState = "CONNECTED";
                    if (IsRedirect(response))
                    {
                        Zalnenia.Log.debug("API::GetAndParse: Redirected to: " + GetNewUrl(response));
                        return GetAndParse<T>(GetNewUrl(response), ref unauthorized);
                    }

                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        String json = reader.ReadToEnd();
                        return JsonConvert.DeserializeObject<T>(json);
                    }
                }
            }
            catch (WebException ex)
            {
                Zalnenia.Log.debug("API::GetAndParse: WebException: " + ex.ToString());
                logWebException(ex);
                setConnectionStateOnWebException(ex);
                // Only a genuine HTTP 401 sets the flag; timeouts and other status codes leave it
                // untouched.
                if (getStatusCode(ex) == HttpStatusCode.Unauthorized)
                {
                    unauthorized = true;
                }
                return default(T);
            }
            catch (Exception ex)
            {
                Zalnenia.Log.debug("API::GetAndParse: Exception: " + ex.ToString());
                return default(T);
            }
        }

        protected HttpWebRequest CreateRequest(string path)
        {
            // Paths starting with "http" (including "https") are used as absolute URLs. Others are
            // appended to Url with no separator, so they must begin with "/".
            string url = path.StartsWith("http") ? path : Url + path;
            Zalnenia.Log.debug("API::CreateRequest: " + url);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // A default that the POST helpers replace with their own content type.
            request.ContentType = "text/plain; charset=UTF-8";

            request.PreAuthenticate = true;
            // Auto-redirect is off so the helpers see each 302 themselves and rebuild the request,
            // which decides credentials anew for the new target.
            request.AllowAutoRedirect = false;


            // Credentials are attached only when a username is stored and the target URL shares
            // scheme, host and port with Url.
            if (m_username != null && IsSameOrigin(url))
            {
                string authInfo = m_username + ":" + m_password;
                authInfo = Convert.ToBase64String(Encoding.Default.GetBytes(authInfo));
                request.Headers["Authorization"] = "Basic " + authInfo;
            }

            return request;
        }

        private bool IsSameOrigin(string url)
        {
            Uri target;
            Uri baseUri;
            // Either URL failing to parse as absolute counts as a different origin, so no
            // credentials are sent.
            if (!Uri.TryCreate(url, UriKind.Absolute, out target) || !Uri.TryCreate(Url, UriKind.Absolute, out baseUri))
            {
                return false;
            }
            return Uri.Compare(target, baseUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }
    }
}
