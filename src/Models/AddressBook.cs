/*
 * Mirrors one Outlook contacts folder into a remote address book through the API object. The
 * constructor binds the folder's entry ID and session and finds or registers a per-folder-path
 * state record in the shared StateContainer. EnsureProvisionedOnServer must give that record a
 * remote id before Sync does any work, since Sync only logs and returns without one. Sync then
 * walks the folder in six FullName ranges: for each range it sends entry-ID and modification-time
 * summaries, the server answers with the entry IDs it needs, and only those contacts are converted
 * and uploaded. Stop sets a flag that syncHelper checks between steps, so a running sync throws
 * and is reported to the server as an error end.
 */
using System;
using System.Collections.Generic;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;

namespace Zalnenia.Models
{
    class AddressBook
    {
        /// <summary>
        /// Kept so the folder can be reopened by entry ID on each pass instead of holding one
        /// folder object.
        /// </summary>
        protected NetOffice.OutlookApi._NameSpace m_session;
        /// <summary>
        /// Folder entry ID, used to reopen the folder and as the external id of non-shared address
        /// books.
        /// </summary>
        protected string m_folderId;
        protected API m_zalneniaApi;
        /// <summary>
        /// State record, shared through StateContainer under the folder path, holding the remote
        /// id, remote name and sync state.
        /// </summary>
        protected AddressBookStateContainer m_storage;
        /// <summary>
        /// Only Stop sets this and nothing clears it, so once stopped this instance throws on every
        /// later range.
        /// </summary>
        private bool m_stopped = false;

        public AddressBook(
            NetOffice.OutlookApi.MAPIFolder folder,
            API api,
            AddressBookStateContainer storage = null
            )
        {
            m_folderId = folder.EntryID;
            m_zalneniaApi = api;
            m_session = folder.Session;

            // Without explicit storage, a record already registered under this folder path is
            // reused, so every AddressBook built for the same path shares one state; otherwise a
            // new record is created and registered.
            if (storage == null)
            {
                if (!StateContainer.Instance.AddressBooks.TryGetValue(folder.FolderPath, out m_storage))
                {
                    m_storage = new AddressBookStateContainer();
                    m_storage.MAPIFolderPath = folder.FolderPath;
                    m_storage.MAPIEntryId = folder.EntryID;
                    StateContainer.Instance.AddressBooks.Add(folder.FolderPath, m_storage);
                }

                // A reused record that has no entry ID takes this folder's.
                if (String.IsNullOrEmpty(m_storage.MAPIEntryId))
                {
                    m_storage.MAPIEntryId = folder.EntryID;
                }
            }
            else
            {
                m_storage = storage;
            }
        }

        public AddressBookStateContainer Storage
        {
            get
            {
                return m_storage;
            }
        }

        /// <summary>
        /// Shared address books are identified by folder path and others by folder entry ID; this
        /// is the external id sent when the remote book is created.
        /// </summary>
        public string GetExternalId()
        {
            if (m_storage.IsSharedAddressBook())
            {
                return m_storage.MAPIFolderPath;
            }
            else
            {
                return m_folderId;
            }
        }

        /// <summary>
        /// Passing null drops the remote id, so the next EnsureProvisionedOnServer looks up or
        /// creates the book again.
        /// </summary>
        protected void resetStorage(int? addressBookId)
        {
            m_storage.ZalneniaAddressBookId = addressBookId;
            m_storage.State = "initial";
        }

        /// <summary>
        /// The folder path is the default remote name until a name is stored.
        /// </summary>
        protected string getZalneniaAddressBookName()
        {
            if (String.IsNullOrEmpty(m_storage.ZalneniaAddressBookName))
            {
                return m_storage.MAPIFolderPath;
            }
            return m_storage.ZalneniaAddressBookName;
        }

        /// <summary>
        /// Compared against the effective name, so setting a name equal to the folder path while
        /// none is stored changes nothing; a real change drops the remote id so the book is
        /// provisioned again under the new name.
        /// </summary>
        public void SetZalneniaAddressBookName(string name)
        {
            if (getZalneniaAddressBookName() != name)
            {
                m_storage.ZalneniaAddressBookName = name;
                resetStorage(null);
            }
        }

        public void EnsureProvisionedOnServer()
        {
            Log.debug("AddressBook::EnsureProvisionedOnServer: Considering " + getZalneniaAddressBookName());
            // A stored id is trusted without any server call.
            if (m_storage.ZalneniaAddressBookId.HasValue)
            {
                Log.debug("Calendar::EnsureProvisionedOnServer: address book id is known, so assuming it's provisioned");
            }
            else
            {
                // Looks up by name first and creates only when no book of that name exists; if
                // both return null, the method throws.
                int? zalnenia_address_book_id = m_zalneniaApi.FetchAddressBookId(getZalneniaAddressBookName());
                if (zalnenia_address_book_id == null)
                {
                    zalnenia_address_book_id = m_zalneniaApi.CreateAddressBook(
                        getZalneniaAddressBookName(),
                        StateContainer.Instance.DeviceGuid,
                        GetExternalId(),
                        true
                        );
                }

                if (zalnenia_address_book_id == null)
                {
                    throw new Exception("Unable to provision address book");
                }

                // The stored id is null in this branch and the new id is not, so this stores the
                // id and resets the state to initial.
                if (zalnenia_address_book_id != m_storage.ZalneniaAddressBookId)
                {
                    resetStorage(zalnenia_address_book_id);
                }
            }
        }

        protected MAPIFolder getNewInstanceOfFolder()
        {
            // Returns a new COM folder object; iterateItems disposes it through its using block.
            return m_session.GetFolderFromID(m_folderId);
        }

        /// <summary>
        /// Lazily yields contacts by FullName: a null start selects only contacts with no FullName,
        /// a null end leaves the range open above, otherwise the range is half-open. The folder is
        /// disposed only when enumeration ends or the enumerator is disposed.
        /// </summary>
        protected IEnumerable<ContactItem> iterateItems(string startCharacter, string endCharacter)
        {
            Log.debug("AddressBook::IterateItems: " + startCharacter + " - " + endCharacter);
            using (MAPIFolder folder = getNewInstanceOfFolder())
            {
                _Items items = folder.Items;

                string findString = "";
                if (startCharacter == null)
                {
                    findString = "[FullName] Is Null";
                }
                else if (endCharacter == null)
                {
                    findString = "[FullName] >= '" + startCharacter + "'";
                }
                else
                {
                    // For example ("c", "f") gives "[FullName] >= 'c' and [FullName] < 'f'".
                    findString = "[FullName] >= '" + startCharacter + "' and [FullName] < '" + endCharacter + "'";
                }

                // Ascending sort by FullName, so Find and FindNext walk the matches in name order.
                items.Sort("[FullName]", false);
                Object item = items.Find(findString);
                while (item != null)
                {
                    // Matching items that are not ContactItem are passed over.
                    if (item is ContactItem)
                    {
                        yield return item as ContactItem;
                    }
                    item = items.FindNext();
                }
            }
        }

        /// <summary>
        /// Converts one Outlook contact into the API's contact entry.
        /// </summary>
        protected API.ContactEntry createContactEntry(ContactItem item)
        {
            API.ContactEntry entry = new API.ContactEntry();
            entry.ExternalId = item.EntryID;
            entry.Title = item.FullName;
            entry.Notes = item.Body;

            // Email Addresses
            List<API.EmailAddressEntry> zalnenia_email_addresses = new List<API.EmailAddressEntry>();
            bool has_primary_email = false;
            // Addresses containing '/' are not sent. The first accepted of Email1 to Email3
            // becomes primary: with Email1 empty and Email2 and Email3 set, Email2 is primary and
            // Email3 is not.
            if (!String.IsNullOrEmpty(item.Email1Address) && item.Email1Address.IndexOf('/') < 0)
            {
                API.EmailAddressEntry address = new API.EmailAddressEntry();
                address.Address = item.Email1Address;
                address.AddressType = item.Email1AddressType;
                address.IsPrimary = !has_primary_email;

                has_primary_email = true;
                zalnenia_email_addresses.Add(address);
            }
            if (!String.IsNullOrEmpty(item.Email2Address) && item.Email2Address.IndexOf('/') < 0)
            {
                API.EmailAddressEntry address = new API.EmailAddressEntry();
                address.Address = item.Email2Address;
                address.AddressType = item.Email2AddressType;
                address.IsPrimary = !has_primary_email;

                has_primary_email = true;
                zalnenia_email_addresses.Add(address);
            }
            if (!String.IsNullOrEmpty(item.Email3Address) && item.Email3Address.IndexOf('/') < 0)
            {
                API.EmailAddressEntry address = new API.EmailAddressEntry();
                address.Address = item.Email3Address;
                address.AddressType = item.Email3AddressType;
                address.IsPrimary = !has_primary_email;

                has_primary_email = true;
                zalnenia_email_addresses.Add(address);
            }

            // The list is assigned only when it has entries, so an entry with no addresses leaves
            // EmailAddresses unset rather than empty.
            if (zalnenia_email_addresses.Count > 0)
            {
                entry.EmailAddresses = zalnenia_email_addresses;
            }

            // Phone Numbers
            List<API.PhoneNumberEntry> zalnenia_phone_numbers = new List<API.PhoneNumberEntry>();
            // Only mobile, home and business numbers are sent, tagged mobile, home and work.
            if (!String.IsNullOrEmpty(item.MobileTelephoneNumber))
            {
                API.PhoneNumberEntry phone = new API.PhoneNumberEntry();
                phone.Phone = item.MobileTelephoneNumber;
                phone.PhoneType = "mobile";

                zalnenia_phone_numbers.Add(phone);
            }
            if (!String.IsNullOrEmpty(item.HomeTelephoneNumber))
            {
                API.PhoneNumberEntry phone = new API.PhoneNumberEntry();
                phone.Phone = item.HomeTelephoneNumber;
                phone.PhoneType = "home";

                zalnenia_phone_numbers.Add(phone);
            }
            if (!String.IsNullOrEmpty(item.BusinessTelephoneNumber))
            {
                API.PhoneNumberEntry phone = new API.PhoneNumberEntry();
                phone.Phone = item.BusinessTelephoneNumber;
                phone.PhoneType = "work";

                zalnenia_phone_numbers.Add(phone);
            }

            if (zalnenia_phone_numbers.Count > 0)
            {
                entry.PhoneNumbers = zalnenia_phone_numbers;
            }

            // Zip code
            if (!String.IsNullOrEmpty(item.HomeAddressPostalCode))
            {
                entry.Zip = item.HomeAddressPostalCode;
            }
            else if (!String.IsNullOrEmpty(item.BusinessAddressPostalCode))
            {
                entry.Zip = item.BusinessAddressPostalCode;
            }
            else if (!String.IsNullOrEmpty(item.OtherAddressPostalCode))
            {
                entry.Zip = item.OtherAddressPostalCode;
            }
            else
            {
                entry.Zip = null;
            }

            // and the created/updated timestamps
            entry.CreatedMS = Zalnenia.Utilities.DateToMSString(item.CreationTime);
            // Uses the same conversion that gatherEntrySummaries applies to LastModificationTime.
            entry.UpdatedMS = Zalnenia.Utilities.DateToMSString(item.LastModificationTime);

            return entry;
        }

        /// <summary>
        /// Walks the range a second time and converts only contacts whose entry ID the server
        /// listed; each contact is disposed whether or not it was used.
        /// </summary>
        protected List<API.ContactEntry> gatherEntries(string startCharacter, string endCharacter, List<string> entriesNeeded)
        {
            List<API.ContactEntry> entriesToSend = new List<API.ContactEntry>();

            foreach (ContactItem item in iterateItems(startCharacter, endCharacter))
            {
                if (entriesNeeded.Contains(item.EntryID))
                {
                    entriesToSend.Add(createContactEntry(item));
                }
                item.Dispose();
            }

            return entriesToSend;
        }

        /// <summary>
        /// Each summary is a two-element list, entry ID then modification time string, the shape
        /// passed to AddressBookSyncPreflight.
        /// </summary>
        protected List<List<String>> gatherEntrySummaries(string startCharacter, string endCharacter)
        {
            List<List<String>> entrySummaries = new List<List<String>>();
            foreach (ContactItem item in iterateItems(startCharacter, endCharacter))
            {
                List<String> summary = new List<String>();
                summary.Add(item.EntryID);
                summary.Add(Zalnenia.Utilities.DateToMSString(item.LastModificationTime));
                entrySummaries.Add(summary);

                item.Dispose();
            }

            return entrySummaries;
        }

        /// <summary>
        /// Syncs one FullName range and requires a stored remote id, since each call casts it to
        /// int. The stop flag is checked before gathering, after gathering and after preflight.
        /// </summary>
        protected void syncHelper(string startCharacter, string endCharacter)
        {
            if (m_stopped)
            {
                throw new System.Exception("AddressBook sync told to stop");
            }
            List<List<String>> entrySummaries = gatherEntrySummaries(startCharacter, endCharacter);
            Log.debug("AddressBook::Sync: gatherEntrySummaries returned " + entrySummaries.Count.ToString() + " entries between " + startCharacter + " and " + endCharacter);
            List<String> entriesNeededFromZalnenia = null;
            if (m_stopped)
            {
                throw new System.Exception("AddressBook sync told to stop");
            }

            try
            {
                entriesNeededFromZalnenia = m_zalneniaApi.AddressBookSyncPreflight(
                    (int)m_storage.ZalneniaAddressBookId,
                    startCharacter,
                    endCharacter,
                    entrySummaries
                );
            }
            catch (Zalnenia.Exceptions.AddressBookProvisioningNeededException)
            {
                Log.debug("AddressBook::Sync: CalendarProvisioningNeededException caught provisioning");
                m_storage.ZalneniaAddressBookId = null;
                this.EnsureProvisionedOnServer();
                entriesNeededFromZalnenia = m_zalneniaApi.AddressBookSyncPreflight(
                    (int)m_storage.ZalneniaAddressBookId,
                    startCharacter,
                    endCharacter,
                    entrySummaries
                );
            }
            if (m_stopped)
            {
                throw new System.Exception("AddressBook sync told to stop");
            }

            Log.debug("AddressBook::Sync: AddressBookSyncPreflight returned " + entriesNeededFromZalnenia.Count.ToString() + " entries needed");
            // Upload happens only when the server needs entries, and it costs a second pass over
            // the range.
            if (entriesNeededFromZalnenia.Count > 0)
            {
                List<API.ContactEntry> entriesToSend = gatherEntries(startCharacter, endCharacter, entriesNeededFromZalnenia);
                m_zalneniaApi.AddressBookSyncUpload((int)m_storage.ZalneniaAddressBookId, entriesToSend);
            }
        }

        /// <summary>
        /// Only raises the flag; an API call already under way finishes, and the next check in
        /// syncHelper throws.
        /// </summary>
        public void Stop()
        {
            m_stopped = true;
        }

        /// <summary>
        /// Does nothing but log when no remote id is stored, so EnsureProvisionedOnServer has to
        /// come first.
        /// </summary>
        public void Sync()
        {
            if (!m_storage.ZalneniaAddressBookId.HasValue)
            {
                Log.debug("AddressBook::Sync: no zalnenia adddress book id.. stopping");
            }
            else
            {
                Log.debug("AddressBook::Sync: Starting " + m_storage.MAPIFolderPath);
                API.AddressBookItem addressBookInfo = m_zalneniaApi.SignalAddressBookSyncStart(
                    (int)m_storage.ZalneniaAddressBookId,
                    StateContainer.Instance.DeviceGuid,
                    StateContainer.Instance.DeviceName
                );
                Log.debug("AddressBook::Sync: latest address book info: Name: " + addressBookInfo.Name + "  Enabled: " + addressBookInfo.SyncEnabled.ToString());

                try
                {
                    // The server's name is stored directly rather than through
                    // SetZalneniaAddressBookName, so the remote id and state are kept.
                    if (m_storage.ZalneniaAddressBookName != addressBookInfo.Name)
                    {
                        m_storage.ZalneniaAddressBookName = addressBookInfo.Name;
                    }

                    // Only an explicit false aborts; a null SyncEnabled lets the sync proceed.
                    if (addressBookInfo.SyncEnabled.HasValue && !addressBookInfo.SyncEnabled.Value)
                    {
                        m_zalneniaApi.SignalAddressBookSyncEnd(
                            (int)m_storage.ZalneniaAddressBookId,
                            StateContainer.Instance.DeviceGuid,
                            StateContainer.Instance.DeviceName,
                            false,
                            "ABORTED_BY_SERVER");
                        return;
                    }

                    // Contacts with no FullName come first, then ranges whose bounds chain end to
                    // start: "" to c, c to f, f to m, m to t, and t upward.
                    syncHelper(null, null);
                    syncHelper("", "c");
                    syncHelper("c", "f");
                    syncHelper("f", "m");
                    syncHelper("m", "t");
                    syncHelper("t", null);

                    m_zalneniaApi.SignalAddressBookSyncEnd(
                        (int)m_storage.ZalneniaAddressBookId,
                        StateContainer.Instance.DeviceGuid,
                        StateContainer.Instance.DeviceName,
                        true,
                        "COMPLETE");
                }
                catch (Exception err)
                {
                    m_zalneniaApi.SignalAddressBookSyncEnd(
                        (int)m_storage.ZalneniaAddressBookId,
                        StateContainer.Instance.DeviceGuid,
                        StateContainer.Instance.DeviceName,
                        false,
                        "ERROR: " + err.ToString());
                    throw err;
                }
            }
        }
    }
}
