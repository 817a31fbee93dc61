/*
 * Keeps the program's persisted state as one JSON document per profile, covering credentials,
 * device identity, auto-sync settings and per-folder calendar and address book mappings.
 * SetProfileName must run first: it fixes the relative state file path that load, Save and Replace
 * pass to Utilities, which resolves it under the app data folder. Instance creates a single shared
 * object on first access, either loaded from that file or built with defaults. Save and load
 * convert ApiKey through Crypt with a fixed key string, so the file holds the converted form while
 * memory holds the plain key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.IO;
using System.Security.Cryptography;


namespace Zalnenia
{
    /// <summary>
    /// Root of the saved state; Json.NET writes the public properties under their JsonProperty
    /// names, so renaming a property keeps the file format but changing a JsonProperty name does
    /// not.
    /// </summary>
    [Serializable]
    class StateContainer
    {
        /// <summary>
        /// Verbatim string, so the prefix holds two literal backslashes; the shared helpers below
        /// build and strip it.
        /// </summary>
        internal const string SHARED_CALENDAR_PREFIX = @"shared:\\";
        internal const string SHARED_ADDRESS_BOOK_PREFIX = @"shared_ab:\\";

		// For makeing profile dirs
		protected static String _profileName = null;
		/// <summary>
		/// Path relative to the app data folder, e.g. profile "work.pc" gives
		/// "work%002Epc/state.json"; it stays null until SetProfileName runs.
		/// </summary>
		protected static String _profileStateFileName = null;
		/// <summary>
		/// Escaped profile name, also relative to the app data folder; ETagDirectory builds on it.
		/// </summary>
		protected static String _profileDirectory = null;

        /// <summary>
        /// Shared instance returned by Instance and swapped by Replace.
        /// </summary>
        private static StateContainer _current = null;
        /// <summary>
        /// Static, so every Save call on any instance in the process waits on the same lock.
        /// </summary>
        private static readonly object s_saveLock = new object();

        /// <summary>
        /// Holds the plain key while ApiKey temporarily carries the converted form during Save; it
        /// is private and has no JsonProperty, so Json.NET leaves it out of the file.
        /// </summary>
        private string realApiKey = null;

        [JsonProperty("state")]
        public string State { get; set; }
        [JsonProperty("username")]
        public string Username { get; set; }
        [JsonProperty("device_guid")]
        public string DeviceGuid { get; set; }
        [JsonProperty("device_name")]
        public string DeviceName { get; set; }
        [JsonProperty("userId")]
        public int UserId { get; set; }
        [JsonProperty("api_key")]
        public string ApiKey { get; set; }
        [JsonProperty("calendars")]
        public Dictionary<string, CalendarStateContainer> Calendars { get; set; }
        [JsonProperty("address_books")]
        public Dictionary<string, AddressBookStateContainer> AddressBooks { get; set; }
        [JsonProperty("apiUrl")]
        public string ApiUrl { get; set; }
        [JsonProperty("auto_sync")]
        public bool AutoSync { get; set; }
        [JsonProperty("auto_sync_every_minutes")]
        public int? AutoSyncEveryMinutes { get; set; }
        [JsonProperty("last_auto_sync")]
        public System.DateTime LastAutoSync { get; set; }
        [JsonProperty("last_auto_sync_completion")]
        public System.DateTime LastAutoSyncCompletion { get; set; }
        [JsonProperty("zalnenia_connection_state")]
        public string ZalneniaConnectionState { get; set; }
        [JsonProperty("remote_control_channel_state")]
        public string RemoteControlChannelState { get; set; }

        /// <summary>
        /// Set to true only by onCreate, which runs when no state file existed; a file without this
        /// key loads as false.
        /// </summary>
        [JsonProperty("v1_1_ready")]
        public bool V1_1_Ready { get; set; }

        public StateContainer()
        {
            // Every new instance starts from the Reset defaults, so properties missing from a
            // loaded file keep these values.
            Reset();
        }

        /// <summary>
        /// Clears the account and folder mappings but leaves DeviceGuid, DeviceName, auto-sync
        /// timing, connection states and V1_1_Ready as they were.
        /// </summary>
        public void Reset()
        {
            State = "INITIAL";
            ApiUrl = "https://api.zalnenia.com";
            Username = null;
            ApiKey = null;
            UserId = -1;
            AutoSync = true;
            Calendars = new Dictionary<string, CalendarStateContainer>();
            AddressBooks = new Dictionary<string, AddressBookStateContainer>();
        }

        protected void onCreate()
        {
            V1_1_Ready = true;
        }

        /// <summary>
        /// A missing key keeps the dictionary made in the constructor; this catches a file that
        /// stores an explicit null for either section.
        /// </summary>
        protected void ensureDictionariesExistAfterLoad()
        {
            if (this.Calendars == null)
            {
                this.Calendars = new Dictionary<string, CalendarStateContainer>();
            }

            if (this.AddressBooks == null)
            {
                this.AddressBooks = new Dictionary<string, AddressBookStateContainer>();
            }
        }

        public bool HasCredentials()
        {
            // Only a null key counts as absent; an empty string still returns true.
            return this.ApiKey != null;
        }

        internal static string GenerateFolderNameForSharedCalendar(string usernameOrEmail)
        {
            return SHARED_CALENDAR_PREFIX + usernameOrEmail;
        }

        internal static string GenerateFolderNameForSharedAddressBook(string usernameOrEmail)
        {
            return SHARED_ADDRESS_BOOK_PREFIX + usernameOrEmail;
        }

        /// <summary>
        /// Assign a device guid / name to this device if there isn't etc.
        /// </summary>
        public void AssignDeviceInfoIfNeeded()
        {
            // A guid that already exists is kept, so the device keeps one identity across saves
            // and loads.
            if (String.IsNullOrEmpty(this.DeviceGuid))
            {
                this.DeviceGuid = Guid.NewGuid().ToString();
            }

            if (String.IsNullOrEmpty(this.DeviceName))
            {
                try
                {
                    this.DeviceName = System.Environment.MachineName;
                }
                catch (Exception e)
                {
                    // The name stays empty on failure, so a later call tries again.
                    Log.debug("State::AssignDeviceInfoIfNeeded: Caught Exception trying to determine machine name: " + e.Message);
                }
            }
        }


        protected void encryptApiKey()
        {
            // Get an object to use for encrypting...
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();

            // now we import it
            rsa.ImportParameters(new RSAParameters());
        }

#region ApiKeyEncryption

        // no encryption except obfuscation at the moment
        // this stuff doesnt need to be.  especially since they have the 
        // same key in source.  Better encryption would be nice but too
        // complicated
        public void PrepForTransfer()
        {
            // Stored even when null, so UnPrepForTransfer always restores exactly the value seen
            // here.
            this.realApiKey = this.ApiKey;

            if (this.ApiKey != null)
            {
                this.ApiKey = Crypt.Encrypt(this.realApiKey, "API_KEY_OBFUSCATION_KEY_PLACEHOLDER");
            }
        }

        public void UnPrepForTransfer()
        {
            this.ApiKey = this.realApiKey;
        }
#endregion

        /// <summary>
        /// Save the state data to disk.
        /// </summary>
        public void Save()
        {
            // Holding the lock across the whole swap, serialize and restore keeps another Save
            // from serializing the converted key as if it were plain.
            lock (s_saveLock)
            {
                string json = "";

                this.PrepForTransfer();

                // Serialize
                try
                {
                    using (StringWriter writer = new StringWriter())
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        serializer.Serialize(writer, this);
                        json = writer.ToString();
                    }
                }
                finally
                {
                    // Restores the plain key even if serialization throws, so memory never keeps
                    // the converted form.
                    this.UnPrepForTransfer();
                }

                // Write to disk
                try
                {
                    Utilities.WriteFile(_profileStateFileName, json);
                }
                catch (Exception e)
                {
                    // Write failures are logged and not rethrown, so the caller cannot tell
                    // whether the file was written.
                    Log.debug("StateContainer::Save write failed: " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Overwrites the state file with the given JSON and reloads it, keeping the current
        /// in-memory API key; _current must already exist because its key is read first.
        /// </summary>
        public static bool Replace(string strJson)
        {
            // The plain key is read before the file changes and set on the reloaded state, so the
            // incoming JSON's key is replaced by it.
            string key = _current.ApiKey;
            Utilities.WriteFile(_profileStateFileName, strJson);

            StateContainer loaded = load();

            if (loaded == null)
            {
                return false;
            }
            else
            {
                _current = loaded;
                _current.ApiKey = key;
                // Saving again writes the kept key in converted form over the raw JSON that was
                // just written.
                _current.Save();

                return true;
            }
        }

        /// <summary>
        /// Returns null on any failure so the caller can choose a fallback; with no file it returns
        /// a default instance marked by onCreate.
        /// </summary>
        private static StateContainer load()
        {
            StateContainer newstate = new StateContainer();

            try
            {
                // read existing json file from disk
                if (Utilities.FileExists(_profileStateFileName))
                {
                    // Utilities.ReadFile returns null on a read failure, so constructing the
                    // StringReader throws, which the catch below turns into a null result.
                    using (StringReader reader = new StringReader(Utilities.ReadFile(_profileStateFileName)))
                    {
                        // create JsonTextReader and offer it to the deserializer
                        JsonSerializer serializer = new JsonSerializer();
                        // Unknown keys in the file are skipped instead of failing the load.
                        serializer.MissingMemberHandling = MissingMemberHandling.Ignore;
                        // Populate fills the instance that already holds the Reset defaults
                        // instead of creating a new one.
                        serializer.Populate(reader, newstate);

                        // next 2 lines are required for decrypting the apikey
                       newstate.ApiKey = Crypt.Decrypt(newstate.ApiKey, "API_KEY_OBFUSCATION_KEY_PLACEHOLDER");

                       // for compatibility when we add new sections to the config file after it has been created
                       newstate.ensureDictionariesExistAfterLoad();
                    }
                }
                else
                {
                    // reset things to default that need to be
                    newstate.onCreate();
                }
            }
            catch (Exception e)
            {
                Log.debug("State::Load: Caught Exception: " + e.Message);
                return null;
            }

            return newstate;
        }


		/// <summary>
		/// Set the profile name.  Must be called before the state instance is first used.
		/// Creates the escaped profile directory if needed.
		/// </summary>
		/// <param name="profileName">Profile name to use.</param>
		public static void SetProfileName(string profileName)
		{
			// The file path is fixed once the shared instance exists, so a later change would
			// split reads and writes across profiles.
			if (StateContainer._current != null)
			{
				throw new System.Exception("Profile name set after storage instance created!");
			}

			Log.debug("Storage::SetProfileName: " + profileName);
			Log.debug("Storage::SetProfileName: Directory:" + Utilities.GetZalneniaPath());

			_profileName = profileName;
			_profileDirectory = Utilities.EscapeFilename(profileName);
			// Creates the folder under the app data path; state.json is written into it.
			Utilities.EnsureDirectoryExists(_profileDirectory);

			_profileStateFileName = Utilities.EscapeFilename(profileName) + "/state.json";

		}

		/// <summary>
		/// Returns the current profile name.
		/// </summary>
		public static string GetProfileName()
		{
			return _profileName;
		}

		public static string ETagDirectory()
		{
			// Relative to the app data folder, like the other profile paths.
			return _profileDirectory + "/etags";
		}

        static public StateContainer Instance
        {
            get
            {
                if (_current == null)
                {
                    // If load fails the fallback is a fresh default object, built without
                    // onCreate, so V1_1_Ready stays false and nothing is written until Save.
                    _current = StateContainer.load() ?? new StateContainer();
                }

                return _current;
            }
        }
    }

    /// <summary>
    /// One calendar mapping, stored as a value in StateContainer.Calendars.
    /// </summary>
    [Serializable]
    class CalendarStateContainer
    {
        public CalendarStateContainer()
        {
            State = "initial";
        }

        [JsonProperty("sync_enabled")]
        public bool SyncEnabled { get; set; }
        [JsonProperty("mapi_entry_id")]
        public string MAPIEntryId { get; set; }
        [JsonProperty("mapi_folder_path")]
        public string MAPIFolderPath { get; set; }

        public bool IsSharedCalendar()
        {
            // Throws if MAPIFolderPath is null.
            return this.MAPIFolderPath.StartsWith(StateContainer.SHARED_CALENDAR_PREFIX);
        }

        public string SharedUsername()
        {
            return this.MAPIFolderPath.Replace(StateContainer.SHARED_CALENDAR_PREFIX, "");
        }

        [JsonProperty("alias")]
        public string ZalneniaCalendarName { get; set; }
        [JsonProperty("zalnenia_calendar_id")]
        public int? ZalneniaCalendarId { get; set; }
        [JsonProperty("state")]
        public string State { get; set; }

        // for debugging
        override public string ToString()
        {
            return ToStringWithZalneniaCalendarName();
        }

        public string ToStringWithZalneniaCalendarName()
        {
            // An empty or null name falls back to showing the folder path on both sides.
            if (!String.IsNullOrEmpty(ZalneniaCalendarName))
            {
                return this.MAPIFolderPath + " -> " + this.ZalneniaCalendarName;
            }
            else
            {
                return this.MAPIFolderPath + " -> " + this.MAPIFolderPath;
            }
        }
    }

    /// <summary>
    /// One address book mapping, stored as a value in StateContainer.AddressBooks.
    /// </summary>
    [Serializable]
    class AddressBookStateContainer
    {
        public AddressBookStateContainer()
        {
            State = "initial";
        }

        [JsonProperty("sync_enabled")]
        public bool SyncEnabled { get; set; }
        [JsonProperty("mapi_entry_id")]
        public string MAPIEntryId { get; set; }
        [JsonProperty("mapi_folder_path")]
        public string MAPIFolderPath { get; set; }

        public bool IsSharedAddressBook()
        {
            return this.MAPIFolderPath.StartsWith(StateContainer.SHARED_ADDRESS_BOOK_PREFIX);
        }

        public string SharedUsername()
        {
            return this.MAPIFolderPath.Replace(StateContainer.SHARED_ADDRESS_BOOK_PREFIX, "");
        }

        [JsonProperty("alias")]
        public string ZalneniaAddressBookName { get; set; }
        [JsonProperty("zalnenia_address_book_id")]
        public int? ZalneniaAddressBookId { get; set; }
        [JsonProperty("state")]
        public string State { get; set; }

        // for debugging
        override public string ToString()
        {
            return ToStringWithZalneniaAddressBookName();
        }

        public string ToStringWithZalneniaAddressBookName()
        {
            // Only a null name falls back; an empty name gives "path -> " with nothing after the
            // arrow.
            if (this.ZalneniaAddressBookName != null)
            {
                return this.MAPIFolderPath + " -> " + this.ZalneniaAddressBookName;
            }
            else
            {
                return this.MAPIFolderPath + " -> " + this.MAPIFolderPath;
            }
        }
    }
}
