using System;
using System.Collections;
using System.Collections.Generic;          // For "List"
using System.Globalization;
using System.Runtime.InteropServices;
using System.Linq;



using NetOffice;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;

namespace Zalnenia.Models
{
    class Calendar
    {
        // passed in at time of construction... these objects live for
        // ages
        protected NetOffice.OutlookApi._NameSpace m_session;
        protected string m_folderId;
        protected API m_zalneniaApi;

        protected CalendarStateContainer m_storage;

        protected const Int32 MAX_EVENT_SYNC = 30;

        public Calendar( MAPIFolder folder, API api, CalendarStateContainer storage )
        {
            m_folderId = folder.EntryID;
            m_session = folder.Session;
            m_zalneniaApi = api;
            m_storage = storage;
        }

        public CalendarStateContainer Storage { get { return m_storage; } }

        protected void resetStorage( Int32? calendarId )
        {
            m_storage.ZalneniaCalendarId = calendarId;
            m_storage.State = "initial";
        }


        /// <summary>
        ///     Returns the external id for this calendar.. will be different
        ///     depending on shared or not.  Useful for provisioning.
        /// </summary>
        public string GetExternalId()
        {
            if(m_storage.IsSharedCalendar())
            {
                return m_storage.MAPIFolderPath;
            }
            else
            {
                return m_folderId;
            }
        }

        protected string getZalneniaCalendarName()
        {
            if(string.IsNullOrEmpty(m_storage.ZalneniaCalendarName))
            {
                return m_storage.MAPIFolderPath;
            }
            else return m_storage.ZalneniaCalendarName;
        }

        public void SetZalneniaCalendarIdAndName( Int32? id, string name )
        {
            if(id != null)
            {
                if(    ( m_storage.ZalneniaCalendarId != null )
                    && ( m_storage.ZalneniaCalendarId.Value != id ) )
                {
                    // Something gone wrong - lets just make us provision this calendar again onto the server
                    resetStorage( id );
                    m_storage.ZalneniaCalendarName = name;
                }
                else
                {
                    m_storage.ZalneniaCalendarId = id;
                    m_storage.ZalneniaCalendarName = name;
                }
            }
            else
            {
                // Just assign name if id is null...?
                SetZalneniaCalendarName( name );
            }
        }


        public void SetZalneniaCalendarName( string name )
        {
            if(getZalneniaCalendarName() != name)
            {
                m_storage.ZalneniaCalendarName = name;
                resetStorage( null );
            }
        }

        public void EnsureProvisionedOnServer()
        {
            Log.debug( "Calendar::EnsureProvisionedOnServer: Considering " + getZalneniaCalendarName() );
            Int32? zalneniaCalendarId;

            if(m_storage.ZalneniaCalendarId != null)
            {
                // We think we already have the on-server calendar provisioned
                // so this should be a no-op.
                Log.debug( "Calendar::EnsureProvisionedOnServer: calendar id is known, so assuming it's provisioned" );
                return;
            }
            
            // Fetch
            zalneniaCalendarId = m_zalneniaApi.FetchCalendarId( getZalneniaCalendarName() );

            // Provision as needed
            if(zalneniaCalendarId == null)
            {
                zalneniaCalendarId = m_zalneniaApi.CreateCalendar( getZalneniaCalendarName(), getZalneniaCalendarName(), GetExternalId(), StateContainer.Instance.DeviceGuid );
            }

            // Something is still wrong
            if(zalneniaCalendarId == null)
            {
                throw new Exception( "Unable to provision calendar" );
            }

            // Some form of twiddling
            if( zalneniaCalendarId != m_storage.ZalneniaCalendarId )
            {
                resetStorage( zalneniaCalendarId );
            }

            return;
        }


        /// <summary>
        /// Return an UID for this specific
        /// Appointmentent instance.
        /// 
        /// For non-recurring appoints, this corresponds to the "Entry ID"
        /// of the appointment.  For recurring appointments, appointments
        /// will overlap as their recurring instances pass through, so
        /// we use (EntryID + start time). 
        /// 
        /// </summary>
        protected string determineId( AppointmentItem appointment )
        {
            string id = appointment.EntryID;
            bool isRecurring = false;
            try
            {
                isRecurring = appointment.IsRecurring;
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                Log.debug("Calendar::determineId: Exception while fetching IsRecurring: " + appointment.EntryID);
            }
            if(isRecurring)
            {
                id += appointment.StartUTC.ToString("yyyyMMddHHmm");
            }

            return id;
        }

        protected MAPIFolder getNewInstanceOfFolder()
        {
            return m_session.GetFolderFromID( m_folderId );
        }

        protected IEnumerable<AppointmentItem> iterateItems( DateTime start, DateTime end, int daysAtATime = 1 )
        {
            DateTime currentStart = start;
            DateTime currentEnd = start.AddDays( daysAtATime );

            Log.debug( "Calendar::iterateItems: " + start.ToString() + " to " + end.ToString() + " daysAtATime=" + daysAtATime.ToString() );

            using (MAPIFolder folder = getNewInstanceOfFolder())
            {
                _Items items = folder.Items;
                bool done = false;
                while( !done )
                {
                    if( currentEnd > end )
                    {
                        currentEnd = end;
                        done = true;
                    }

                    // 'g' is the time format that has proven to be parsable both forward and back
                    string endString = currentEnd.ToString( "g" );
                    string startString = currentStart.ToString( "g" );

                    // This will grab all our entries, but it won't grab recurrances, which we explicitly check for below
                    // http://www.outlookcode.com/threads.aspx?forumid=11&threadid=21906
                    string findString = "[Start] < '" + endString + "' AND [Start] >= '" + startString + "'";

                    // Note that includinging recurrences means that the item can include an item for
                    // each occurance of "weekly" ... it'll include instances before our search period
                    // until the event is finished recurring.
                    items.IncludeRecurrences = true;
                    items.Sort( "[Start]", false );

                    for( object item = items.Find(findString); item != null; item = items.FindNext() )
                    {
                        if (item is AppointmentItem)
                        {
                            AppointmentItem appointment = item as AppointmentItem;
                            yield return appointment;
                        }
                    }

                    currentStart = currentEnd;
                    currentEnd = currentEnd.AddDays(daysAtATime);
                }
            }
        }

        /// <summary>
        /// Unlike GetLatestCalendarInfo in API, this will throw an exception if
        /// we have not yet provisioned a calendar, since it is only for use when
        /// we know the calendar is provisioned.
        /// </summary>
        protected Int32 getZalneniaCalendarId()
        {
            return m_storage.ZalneniaCalendarId.Value;
        }

        protected string bestEmailForLinkedContact(ContactItem item)
        {
            if(item == null)
            {
                return null;
            }
            else if(   !string.IsNullOrEmpty(item.Email1Address)
                    && item.Email1Address.IndexOf('/') < 0 )
            {
                return item.Email1Address;
            }
            else if(   !string.IsNullOrEmpty(item.Email2Address)
                    && item.Email2Address.IndexOf('/') < 0 )
            {
                return item.Email2Address;
            }
            else if(   !string.IsNullOrEmpty(item.Email3Address)
                    && item.Email3Address.IndexOf('/') < 0 )
            {
                return item.Email3Address;
            }
            else return null;
        }

        protected List<API.Attendee> determineAttendeesOnCalendar( AppointmentItem item )
        {
            List<API.Attendee> r = new List<API.Attendee>();

            // Search for links to outlook contacts
            try
            {
                if( item.Links != null && item.Links.Count > 0 )
                {
                    foreach( Link link in item.Links )
                    {
                        try
                        {
                            ContactItem contact = link.Item as ContactItem;
                            if(contact != null)
                            {
                                r.Add( new API.Attendee {
                                    Type = "OutlookContact",
                                    ExternalId = contact.EntryID,
                                } );
                                r.Add( new API.Attendee {
                                    Type = "Participant",
                                    Name = contact.FullName,
                                    Email = bestEmailForLinkedContact(contact),
                                    MobilePhone = contact.MobileTelephoneNumber,
                                    HomePhone = contact.HomeTelephoneNumber,
                                    WorkPhone = contact.BusinessTelephoneNumber,
                                } );
                            }
                        }
                        catch (System.Exception e)
                        {
                            Log.debug("Unable to examine Link for AppointmentItem: " + e.ToString());
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Log.debug("Unable to examine Links for AppointmentItem: " + e.ToString());
            }


            // Search for participants
            try
            {
                if( item.Recipients.Count > 0 )
                {
                    AddressEntry organizer = null;

                    foreach( Recipient recipient in item.Recipients )
                    {
                        try
                        {
                            bool resolved = false;
                            if( null == organizer )
                            {
                                organizer = item.GetOrganizer();
                            }

                            if(    recipient.Resolve()
                                && recipient.AddressEntry != null
                                && (    organizer == null
                                     || recipient.AddressEntry.ID != organizer.ID ) )
                            {

                                _ContactItem contactItem = recipient.AddressEntry.GetContact();
                                if(contactItem != null)
                                {
                                    ContactItem contact = contactItem as ContactItem;
                                    if(contact != null)
                                    {
                                        resolved = true;
                                        r.Add( new API.Attendee {
                                            Type = "OutlookContact",
                                            ExternalId = contact.EntryID,
                                        });
                                        r.Add( new API.Attendee {
                                            Type = "Participant",
                                            Name = contact.FullName,
                                            Email = bestEmailForLinkedContact(contact),
                                            MobilePhone = contact.MobileTelephoneNumber,
                                            HomePhone = contact.HomeTelephoneNumber,
                                            WorkPhone = contact.BusinessTelephoneNumber,
                                        });
                                    }
                                }
                            
                                if(!resolved)
                                {
                                    ExchangeUser contact = recipient.AddressEntry.GetExchangeUser();
                                    if(contact != null)
                                    {
                                        // heuristic: to avoid spamming the calendar with *all* users, we will only consider
                                        // users with email addresses or phone numbers
                                        resolved = true;
                                        if(   !(   string.IsNullOrEmpty( contact.PrimarySmtpAddress )
                                                && string.IsNullOrEmpty( contact.MobileTelephoneNumber ) )
                                            || !string.IsNullOrEmpty( contact.BusinessTelephoneNumber ) )
                                        {
                                            r.Add( new API.Attendee {
                                                Type = "Participant",
                                                Email = contact.PrimarySmtpAddress,
                                                MobilePhone = contact.MobileTelephoneNumber,
                                                WorkPhone = contact.BusinessTelephoneNumber,
                                                Name = contact.Name,
                                            } );
                                        }
                                    }
                                }
                            }
                            
                            if(!resolved)
                            {
                                // If it's not resolved to an actual outlook contact or user

                                // heuristic: to avoid spamming the calendar with addresses we don't know,
                                // we will only add if we are fairly certain it's an email address.
                                // I do wish this had a better discriminator on whether or not
                                // it was an email address.
                                if(   !string.IsNullOrEmpty( recipient.Address )
                                    && recipient.Address.IndexOf( "/" ) < 0 )
                                {
                                    r.Add( new API.Attendee {
                                        Type = "EmailAddress",
                                        Email = recipient.Address,
                                    });
                                }
                            }
                        }
                        catch (System.Exception e)
                        {
                            Log.debug("Unable to examine Recipient for AppointmentItem: " + e.ToString());
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Log.debug("Unable to examine Recipients for AppointmentItem: " + e.ToString());
            }

            return r;
        }
        
        protected API.EventEntry createEventEntry( AppointmentItem item )
        {
            API.EventEntry entry = new API.EventEntry();
            try
            {
                entry.LocalId = determineId( item );
            }
            catch( System.Runtime.InteropServices.COMException e )
            {
                Log.debug( "Calendar::createEventEntry: Exception caught trying to determineId event!:" + e.ToString() );
                return null;
            }

            // At this point, for each of these exceptions, we can conceivably
            // return the entry with just the entry.LocalId, but... otherwise
            // it may up hard to track down the source of the error.
            try
            {
                entry.Content = item.Body;
                entry.Title = item.Subject;
                entry.Location = item.Location;
                entry.StartMS = Utilities.DateToMSString( item.Start );
                entry.Timezone = item.StartTimeZone != null ? item.StartTimeZone.Name : null;
                entry.EndMS = Utilities.DateToMSString(item.End);
                entry.CreatedMS = Utilities.DateToMSString(item.CreationTime);
                entry.UpdatedMS = Utilities.DateToMSString(item.LastModificationTime);
                entry.Attendees = determineAttendeesOnCalendar(item);
                if(    item.MeetingStatus == OlMeetingStatus.olMeetingCanceled
                    || item.MeetingStatus == OlMeetingStatus.olMeetingReceivedAndCanceled )
                {
                    entry.Status = "cancelled";
                }

                try
                {
                    entry.ShowAs = item.BusyStatus.ToString();
                }
                catch (System.Exception)
                {
                   Log.debug("ExchangeCalendar:  issue determing show_as");
                }
                
                try
                {
                    entry.ColorIdOnCalendar = item.Categories;
                }
                catch( System.Exception e )
                {
                    Log.debug("Calendar::createEventEntry: Trouble getting categories for " + entry.LocalId + ": " + e.ToString() );
                }

                entry.IsRecurring = item.IsRecurring;
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                Log.debug( "Calendar::createEventEntry: Exception caught accessing members for " + entry.LocalId + ": " + e.ToString() );
                return null;
            }

            return entry;
        }

        protected List<API.EventEntry> gatherEntries( DateTime start, DateTime end, List<string> entriesNeeded )
        {
            List<API.EventEntry> entries = new List<API.EventEntry>();

            foreach( AppointmentItem item in iterateItems( start, end ) )
            {
                try
                {
                    var eventEntryId = determineId( item );
                    
                    if(entriesNeeded.Contains( eventEntryId ))
                    {
                        API.EventEntry entry = createEventEntry( item );
                        if( entry != null )
                        {
                            entries.Add( entry );
                        }
                    }
                }
                catch( System.Runtime.InteropServices.COMException e )
                {
                    Log.debug( "Calendar::gatherEntries: Exception caught trying to determineId event!:" + e.ToString() );
                }
                item.Dispose();
            }

            return entries;
        }

        
        protected bool applyChange( AppointmentItem item, API.Change change )
        {
            string newETag = null;
            bool needsSave = false;
            foreach( var propertyChange in change.PropertyChanges )
            {
                switch(propertyChange.Property)
                {
                    case "title":
                        item.Subject = propertyChange.New;
                        needsSave = true;
                        break;

                    case "etag":
                        newETag = propertyChange.New;
                        break;

                    default:
                        Log.debug( "Calendar::applyChange: change found for unknown property: " + propertyChange.Property );
                        break;
                }
            }

            try
            {
                if( needsSave )
                {
                    item.Save();
                }

                if( newETag != null )
                {
                    // If we didn't get a new Etag, that in and of itself is weird -
                    // but for the moment, it's not an error state...
                    ETags.StoreETag( getZalneniaCalendarId(), determineId( item ), newETag );
                }
            }
            catch( System.Exception e )
            {
                Log.debug( "Calendar::applyChange: Unable to apply change: " + e.ToString() );
                return false;
            }

            return true;
        }

        protected Int32 applyChanges( DateTime start, DateTime end, List<API.Change> changes )
        {
            Dictionary <string,API.Change> mappedChanges = new Dictionary<string, API.Change>();

            foreach( API.Change change in changes )
            {
                mappedChanges.Add( change.ExternalId, change );
            }

            var numberSaved = 0;
            foreach( AppointmentItem item in iterateItems( start, end ) )
            {
                try
                {
                    string eventEntryId = determineId( item );

                    if( mappedChanges.ContainsKey( eventEntryId ) )
                    {
                        if( applyChange( item, mappedChanges[eventEntryId] ) )
                        {
                            numberSaved++;
                        }
                    }
                }
                catch( System.Runtime.InteropServices.COMException e )
                {
                    Log.debug( "Calendar::applyChanges: Exception caught trying to determineId event!:" + e.ToString() );
                }
                item.Dispose();
            }

            return numberSaved;
        }

        /// <summary>
        /// A chunk is a block of time with is logically related to a bunch of
        /// events.  The expectation here is that the typically heavyeight
        /// network work for preflight handling needs to operate on a "Chunk"-sized
        /// pile of events, and then gatherEvents will be capable of collecting
        /// the associated chunk of data.
        /// </summary>
        protected class Chunk
        {
            private Calendar m_calendar;

            public Chunk(Calendar calendar, DateTime start, DateTime end)
            {
                m_calendar = calendar;
                Entries = new List<List<string>>();
                Start = start;
                End = end;
            }

            public DateTime Start { get; set; }
            public DateTime End { get; set; }
            public List<List<string>> Entries { get; set; }

            public void AddItem( AppointmentItem item )
            {
                // Adds to the list of items we'll send in our "preflight" request
                // to the server.  This is just some strings joined with MS timestamps,
                // so not heavy weight to fetch.

                List<string> entry = new List<string>();
                string id = null;

                try
                {
                    id = m_calendar.determineId( item );
                }
                catch( System.Runtime.InteropServices.COMException e )
                {
                    Log.debug( "Calendar::Chunk::AddItem: Exception caught trying to determineId event!:" + e.ToString() );
                    return;
                }
                entry.Add( id );
                entry.Add( Utilities.DateToMSString( item.LastModificationTime ) );

                string eTag = ETags.GetETag( m_calendar.getZalneniaCalendarId(), id );
                if( eTag != null )
                {
                    entry.Add( eTag );
                }

                Entries.Add( entry );
            }
        }



        /// <summary>
        /// Enumerate the summaries of events from start to end.
        /// 
        /// Summaries include the id, modification time, and (if we know about it)
        /// etag for a given event.
        /// 
        /// This is useful for "pre-loaded" syncs
        /// </summary>
        /// <returns>Enumerable of chunks, each holding a list of strings for each event</returns>
        protected IEnumerable<Chunk> gatherEntrySummaries( DateTime start, DateTime end, int chunkSize = MAX_EVENT_SYNC )
        {
            Chunk chunk = new Chunk( this, start, end );
            AppointmentItem lastAppointmentItem = null;

            // Enumerate entries and gather chunks
            foreach( AppointmentItem item in iterateItems( start, end ) )
            {
                if( chunk.Entries.Count >= chunkSize
                    && Utilities.DateToMSString( lastAppointmentItem.Start ) != Utilities.DateToMSString( item.Start ) ) // Assumption: we must finish enumerate all entries at a given start even if it's a super event
                {

                    // Chunk is full... get actuals and yield them...
                    Log.debug( "Calendar::gatherEntrySummaries: yielding chunk!" );

                    chunk.End = item.Start;
                    yield return chunk;

                    chunk = new Chunk( this, chunk.End, end );
                }

                // Add to chunk... and do some object tracking so we can dispose below
                chunk.AddItem( item );
                if( lastAppointmentItem != null )
                {
                    lastAppointmentItem.Dispose();
                }
                lastAppointmentItem = item;
            }

            // Dispose our last appointment
            if( lastAppointmentItem != null )
            {
                lastAppointmentItem.Dispose();
            }

            // Yield our final bit
            yield return chunk;
        }



        protected void syncHelper(DateTime startIn, DateTime endIn, int chunkSize)
        {
            Log.debug( "Calendar::Sync: syncHelper( " + startIn.ToString() + ", " + endIn.ToString() + ")" );

            foreach( var chunk in gatherEntrySummaries( startIn, endIn, chunkSize ) )
            {
                var entrySummaries = chunk.Entries;
                var start = chunk.Start;
                var end = chunk.End;

                if(m_stopped)
                {
                    throw new Exception( "Calendar sync told to stop" );
                }

                Log.debug( "Calendar::Sync: gatherEntrySummaries returned " + entrySummaries.Count.ToString() + " entries between " + start.ToString() + " and " + end.ToString() );

                // "preflight" to find out if this is a node we should update
                List<string> entriesNeeded = null;
                try
                {
                    entriesNeeded = m_zalneniaApi.SyncPreflight( m_storage.ZalneniaCalendarId.Value, start, end, entrySummaries );
                }
                catch (Zalnenia.Exceptions.CalendarProvisioningNeededException e)
                {
                    Log.debug( "Calendar::Sync: CalendarProvisioningNeededException caught provisioning" );
                    m_storage.ZalneniaCalendarId = null;
                    EnsureProvisionedOnServer();

                    entriesNeeded = m_zalneniaApi.SyncPreflight( m_storage.ZalneniaCalendarId.Value, start, end, entrySummaries );
                }

                if(m_stopped)
                {
                    throw new Exception( "Calendar sync told to stop" );
                }


                Log.debug( "Calendar::Sync: SyncPreflight returned " + entriesNeeded.Count.ToString() + " entries needed" );

                // At this point nodes are only in entriesNeeded if they are changes needed... no explicit indication of whether we're updating
                // an existing node or adding a new node compared to this device's copy... for Outlook, we'll just look up each id to see if
                // it is present or missing.  (This is less efficient for the client that it could be, but it seems conceptually cleaner to
                // centralize this logic in the calendar code.)
                if (entriesNeeded.Count > 0 )
                {
                    List<API.EventEntry> entriesToSync = gatherEntries( start, end, entriesNeeded );
                    API.SyncUploadResponse response = m_zalneniaApi.SyncUpload(m_storage.ZalneniaCalendarId.Value, entriesToSync);

                    if (response.Changes.Count > 0 )
                    {
                        Log.debug( "Calendar::Sync: SyncUpload returned " + response.Changes.Count.ToString() + " changes" );

                        // This will get applied
                        var numChangesApplied = applyChanges( start, end, response.Changes );
                        Log.debug( "Calendar::Sync: SyncUpload " + numChangesApplied.ToString() + " changes successfully applied" );
                    }
                }

                if(m_stopped)
                {
                    throw new Exception( "Calendar sync told to stop" );
                }
            }

            return;
        }

        private bool m_stopped = false;
        public void Stop()
        {
            m_stopped = true;
        }

        public void Sync()
        {
            Log.debug( "Calendar::Sync: Starting " + m_storage.MAPIFolderPath );

            if(!m_storage.ZalneniaCalendarId.HasValue)
            {
                Log.debug( "Calendar::Sync: no zalnenia calendar id.. returning." );
                return;
            }

            API.CalendarItem calendarInfo = m_zalneniaApi.SignalCalendarSyncStart( m_storage.ZalneniaCalendarId.Value, StateContainer.Instance.DeviceGuid, StateContainer.Instance.DeviceName );

            Log.debug( "Calendar::Sync: latest calendar info: Name: " + calendarInfo.Name + "  Enabled: " + calendarInfo.SyncEnabled.ToString() + "  SyncUpTo: " + calendarInfo.SyncUpTo.ToString() + "  SyncBackTo: " + calendarInfo.SyncBackTo.ToString() + " SyncIncrement: " + calendarInfo.SyncIncrement.ToString() );

            try
            {
                if( m_storage.ZalneniaCalendarName != calendarInfo.Name )
                {
                    m_storage.ZalneniaCalendarName = calendarInfo.Name;
                }

                var syncUpTo = calendarInfo.SyncUpTo != null ? calendarInfo.SyncUpTo.Value : 28;
                var syncBackTo = calendarInfo.SyncBackTo != null ? calendarInfo.SyncBackTo.Value : 7;
                var syncIncrement = calendarInfo.SyncIncrement != null ? calendarInfo.SyncIncrement.Value : 7;
                var syncChunkSize = calendarInfo.SyncChunkSize != null ? calendarInfo.SyncChunkSize.Value : MAX_EVENT_SYNC;
                

                if ( calendarInfo.SyncEnabled != null && !calendarInfo.SyncEnabled.Value)
                {
                    m_zalneniaApi.SignalCalendarSyncEnd( m_storage.ZalneniaCalendarId.Value, StateContainer.Instance.DeviceGuid, StateContainer.Instance.DeviceName, false, "ABORTED_BY_SERVER", null, null );
                    return;
                }
                
                DateTime start = DateTime.Now;
                DateTime end = start.AddDays(syncUpTo);
                start = start.AddDays( 0 - syncBackTo );

                DateTime rangeStart = start;
                while(start < end)
                {
                    if(m_stopped)
                    {
                        throw new Exception( "Calendar sync told to stop" );
                    }

                    // I/O/etc. should be bounded by a constant number of entries regardless of
                    // the overall length of the calendar dump, so break it up into calls
                    syncHelper( start, start.AddDays( syncIncrement ), syncChunkSize );

                    start = start.AddDays( syncIncrement );
                }
                m_zalneniaApi.SignalCalendarSyncEnd( m_storage.ZalneniaCalendarId.Value, StateContainer.Instance.DeviceGuid, StateContainer.Instance.DeviceName, true, "COMPLETE", rangeStart, end );
            }
            catch( Exception e )
            {
                m_zalneniaApi.SignalCalendarSyncEnd( m_storage.ZalneniaCalendarId.Value, StateContainer.Instance.DeviceGuid, StateContainer.Instance.DeviceName, false, "ERROR: " + e.ToString(), null, null );
                throw e;
            }

            return;
        }
    }
}
