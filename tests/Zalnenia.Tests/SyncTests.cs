/*
 * Runs the add-in end to end against StandInServer. Each test stores a logged-in account and
 * creates folders on the server for this device, then starts RunningAddin on a mailbox JSON file.
 * It drives syncs through the Sync Now button, the minute timer or DoAutoSync, and checks the
 * server's /stub/dump. Private fields and methods of the controller and Calendar are reached by
 * reflection. The server must exist before StartLoggedIn, which posts to it and relies on the API
 * URL set by the server's constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalnenia.Models;

namespace Zalnenia.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// Matches only private instance members, as read by Field and the reflective calls below.
        /// </summary>
        const BindingFlags NonPublic = BindingFlags.NonPublic | BindingFlags.Instance;

        [Fact]
        public void SyncNowSendsTheEnabledFoldersAndTakesTheServersChangesBack()
        {
            // The sample mailbox plus two contacts for the e-mail and zip rules and two whose names
            // sort before "a".
            TestState.Reset("Outlook");
            // HOME was just pointed at a fresh temporary folder by TestState.Reset, so the edited
            // mailbox lives there.
            string mailbox = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "test-mailbox.json");
            JObject data = JObject.Parse(File.ReadAllText(Path.Combine(StandInServer.RepoRoot(), "stubs", "Outlook", "mailbox.sample.json")));
            // The JSONPath filter selects the contacts array of the folder-contacts folder in the
            // first store.
            JArray contacts = (JArray)data.SelectToken("stores[0].folders[?(@.entryId=='folder-contacts')].contacts");
            contacts.Add(JObject.Parse("{entryId:'contact-quinn',fullName:'Quinn Zip',email1Address:'/o=Example/cn=quinn',email3Address:'quinn@example.com',businessAddressPostalCode:'B1',otherAddressPostalCode:'O1'}"));
            contacts.Add(JObject.Parse("{entryId:'contact-hugo',fullName:'Hugo Home',homeAddressPostalCode:'H1',businessAddressPostalCode:'B2'}"));
            contacts.Add(JObject.Parse("{entryId:'contact-3m',fullName:'3M Support'}"));
            contacts.Add(JObject.Parse("{entryId:'contact-nameless',email1Address:'desk@example.net'}"));
            File.WriteAllText(mailbox, data.ToString());

            // The server is created first so the API override is set before the add-in starts;
            // disposal runs in reverse, add-in before server.
            using (StandInServer server = new StandInServer())
            using (RunningAddin outlook = StartLoggedIn(server, false, mailbox, "calendar folder-calendar Work", "address_book folder-contacts Contacts"))
            {
                // Four signals: a start and an end for the address book, then for the calendar.
                JToken dump = SyncNow(outlook, server, 4);
                Assert.Equal(new[] { "address_book_sync_start ", "address_book_sync_end COMPLETE", "calendar_sync_start ", "calendar_sync_end COMPLETE" }, dump["sync_signals"].Select(s => s["kind"] + " " + s["sync_result"]));
                Assert.NotNull((string)dump["sync_signals"][3]["end_range_ms"]);

                Func<string, JToken> ev = id => dump["events"].Single(e => (string)e["id"] == id)["entry"];
                // A recurring occurrence's id is the entry id plus today's 09:00 local start in
                // UTC as yyyyMMddHHmm; at UTC+1 that time part ends in 0800.
                Assert.True((bool)ev("appt-standup" + DateTime.Today.AddHours(9).ToUniversalTime().ToString("yyyyMMddHHmm"))["is_recurring"]);
                // Appointments outside the synced date window are not sent.
                Assert.DoesNotContain(dump["events"], e => (string)e["id"] == "appt-far-ahead" || (string)e["id"] == "appt-long-ago");
                JToken dentist = ev("appt-dentist");
                Assert.Equal(new[] { "Dentist", "Dr. Weiss, Hauptstr. 5", "(UTC+01:00) Amsterdam, Berlin, Bern, Rome, Stockholm, Vienna", "olOutOfOffice", "Personal" },
                    new[] { "title", "location", "timezone", "show_as", "color_id_on_calendar" }.Select(p => (string)dentist[p]));
                Assert.Equal("cancelled", (string)ev("appt-budget-cancelled")["status"]);
                Assert.Contains("OutlookContact contact-frank", Attendees(ev("appt-lunch-frank")));
                // The order is checked exactly, so the add-in must list attendees in this
                // sequence.
                Assert.Equal(new[] { "EmailAddress alex@example.com", "OutlookContact contact-bea", "Participant bea@example.com", "Participant pat@example.com",
                    "OutlookContact contact-carl", "Participant carl.chen@example.com", "EmailAddress guest@partner.org" }, Attendees(ev("appt-kickoff")));

                // Recursive descent gathers every value with one of these names at any depth, in
                // document order, joined by spaces; a contact with none yields "".
                Func<string, string> contact = id => string.Join(" ", dump["contacts"].Single(c => (string)c["id"] == id)["entry"].SelectTokens("$..['zip','address','is_primary','phone','phone_type']"));
                Assert.Equal("10001 +1 917 555 0142 mobile False +1 212 555 0199 home False dana.evans@example.org True dana@home.example.org False", contact("contact-dana"));
                Assert.Equal("80331 +49 30 5550123 work False carl.chen@example.com True", contact("contact-carl"));
                // The X.500-style email1 address is dropped, and the business zip B1 wins over the
                // other zip O1.
                Assert.Equal("B1 quinn@example.com True", contact("contact-quinn"));
                // The home zip H1 wins over the business zip B2, and a contact with no e-mail adds
                // nothing else.
                Assert.Equal("H1", contact("contact-hugo"));
                // A contact without a name is still uploaded, with its only address marked
                // primary.
                Assert.Contains("desk@example.net True", contact("contact-nameless"));
                Assert.Equal("", contact("contact-3m"));

                // A title edited on the server reaches the mailbox file; the etags sent back with
                // the next preflight keep everything else from being uploaded again.
                Dictionary<string, string> etags = dump["events"].ToDictionary(e => (string)e["id"], e => (string)e["etag"]);
                // The stored_at stamps show later whether any contact was stored again.
                string contactsStored = string.Join(",", dump["contacts"].Select(c => (string)c["stored_at"]));
                server.Post("/stub/title_edit", new { calendar_id = 1, external_id = "appt-dentist", title = "Dentist (moved by the server)" });
                // The dump keeps earlier signals, so this sync's four make eight in all.
                dump = SyncNow(outlook, server, 8);
                Assert.Contains("\"Dentist (moved by the server)\"", File.ReadAllText(outlook.MailboxPath));
                // Only the edited appointment comes back with a new etag; every other id keeps the
                // etag from the first sync.
                Assert.Equal(new[] { "appt-dentist" }, dump["events"].Where(e => etags[(string)e["id"]] != (string)e["etag"]).Select(e => (string)e["id"]));
                // The add-in's local etag store for calendar 1 now holds the server's new etag.
                Assert.Equal((string)dump["events"].Single(e => (string)e["id"] == "appt-dentist")["etag"], ETags.GetETag(1, "appt-dentist"));
                Assert.Equal(contactsStored, string.Join(",", dump["contacts"].Select(c => (string)c["stored_at"])));
            }
        }

        [Fact]
        public void TheMinuteTimerSyncsOnceTheServersIntervalHasPassed()
        {
            // The override sets the server's auto-sync interval to 5 minutes.
            using (StandInServer server = new StandInServer("--auto_sync_every_minutes", "5"))
            using (RunningAddin outlook = StartLoggedIn(server, true, null, "address_book folder-suppliers Suppliers"))
            {
                // The last sync was just now, so the start did not sync.
                Assert.Empty(server.Dump()["sync_signals"]);

                // Six minutes ago is past the 5-minute interval.
                StateContainer.Instance.LastAutoSync = DateTime.Now.AddMinutes(-6);
                // A due time of 0 fires the timer at once, with a period of 60000 ms, one minute.
                Field<System.Threading.Timer>(outlook.Controller, "m_syncTimer").Change(0, 60000);
                // Two signals: the start and the end for the one Suppliers address book.
                Assert.True(StandInServer.WaitFor(() => server.Dump()["sync_signals"].Count() == 2));
                Assert.True(StateContainer.Instance.LastAutoSync > DateTime.Now.AddMinutes(-1));
            }
        }

        [Fact]
        public void DoAutoSyncHonoursForceTheSettingAndTheInterval()
        {
            using (StandInServer server = new StandInServer())
            using (RunningAddin outlook = StartLoggedIn(server, false, null))
            {
                StateContainer state = StateContainer.Instance;
                // Calls DoAutoSync on the UI thread and waits until the sync button is visible
                // again, which marks the end of any sync; returns whether a sync began.
                Func<bool, bool> autoSync = force =>
                {
                    bool started = outlook.Ui.Invoke(() => outlook.Controller.DoAutoSync(force));
                    Assert.True(StandInServer.WaitFor(() => outlook.Visible("syncButton")));
                    return started;
                };

                state.LastAutoSync = DateTime.Now.AddHours(-2);
                // Auto-sync is off, so without force nothing starts even after two hours.
                Assert.False(autoSync(false));
                // Force starts a sync despite the setting and stamps LastAutoSync.
                Assert.True(autoSync(true));
                Assert.True(state.LastAutoSync > DateTime.Now.AddMinutes(-1));
                state.AutoSync = true;
                // With the setting on, force still starts a sync even though the last one was just
                // now.
                Assert.True(autoSync(true));

                // Without the server's interval the default of 60 minutes applies.
                state.AutoSyncEveryMinutes = null;
                state.LastAutoSync = DateTime.Now.AddMinutes(-59);
                // 59 minutes is under the 60-minute default, so no sync starts.
                Assert.False(autoSync(false));
                state.LastAutoSync = DateTime.Now.AddMinutes(-61);
                // 61 minutes exceeds the default, so a sync starts.
                Assert.True(autoSync(false));
            }
        }

        [Fact]
        public void AFailingFolderDoesNotStopTheOthersAndUnknownOrDisabledOnesAreHandled()
        {
            using (StandInServer server = new StandInServer())
            using (RunningAddin outlook = StartLoggedIn(server, false, null,
                "address_book folder-suppliers Suppliers", "calendar folder-team-calendar Team", "calendar folder-archive-calendar Archive"))
            {
                // The first folder of each kind has an id the server never gave (its preflight
                // answers 412), the Team calendar's Outlook folder is gone, and the server disabled
                // the archive calendar.
                AddressBook addressBook = Field<List<AddressBook>>(outlook.Controller, "m_addressBooks")[0];
                List<Calendar> calendars = Field<List<Calendar>>(outlook.Controller, "m_calendars");
                addressBook.Storage.SyncEnabled = calendars[0].Storage.SyncEnabled = true;
                // Id 99 was never issued by the server.
                addressBook.Storage.ZalneniaAddressBookId = calendars[0].Storage.ZalneniaCalendarId = 99;
                // A folder id that matches no Outlook folder makes the Team calendar's sync end in
                // ERROR.
                typeof(Calendar).GetField("m_folderId", NonPublic).SetValue(calendars[1], "gone");
                // Id 3 is the Archive calendar: the second calendar created, after Team with id 2.
                server.PostForm("/v1/update_calendar_details", "id=3&enabled=false");

                // Ten signals: a start and an end for each of two address books and three
                // calendars.
                JToken dump = SyncNow(outlook, server, 10);
                // Splitting at ':' keeps only the result name, dropping any detail after it.
                Assert.Equal(new[] { "address_book_sync_start 99 ", "address_book_sync_end 4 COMPLETE", "address_book_sync_start 1 ", "address_book_sync_end 1 COMPLETE",
                        "calendar_sync_start 99 ", "calendar_sync_end 5 COMPLETE", "calendar_sync_start 2 ", "calendar_sync_end 2 ERROR", "calendar_sync_start 3 ", "calendar_sync_end 3 ABORTED_BY_SERVER" },
                    dump["sync_signals"].Select(s => (s["kind"] + " " + s["id"] + " " + s["sync_result"]).Split(':')[0]));
                // After the 412, the calendar stores the new id the server gave, 5, in place of
                // 99; the address book likewise gets 4.
                Assert.Equal(5, calendars[0].Storage.ZalneniaCalendarId);
                Assert.Contains(dump["events"], e => (string)e["id"] == "appt-dentist" && (int?)e["container_id"] == 5);
                Assert.Contains(dump["contacts"], c => (string)c["id"] == "contact-anna" && (int?)c["container_id"] == 4);
                // The new calendar's title is the Outlook folder path.
                Assert.Equal(new[] { @"\\Mailbox - Alex Doe\Calendar" }, dump["calendars"].Where(c => (int)c["id"] == 5).Select(c => (string)c["title"]));
            }
        }

        [Fact]
        public void ChunksSplitAtTheChunkSizeButNeverWithinOneStartTime()
        {
            TestState.Reset("Outlook");
            string mailbox = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "chunks.json");
            // Builds six appointments a to f starting tomorrow at 09, 10, 11, 11, 11 and 12
            // o'clock; x[0] is the id and x.Substring(2) the hour.
            File.WriteAllText(mailbox, "{stores:[{name:'S',folders:[{name:'C',entryId:'cal',type:'calendar',appointments:["
                + string.Join(",", new[] { "a 09", "b 10", "c 11", "d 11", "e 11", "f 12" }.Select(x => "{entryId:'" + x[0] + "',start:'today+1 " + x.Substring(2) + ":00',end:'today+1 13:00'}"))
                + "]}]}]}");
            NetOffice.OutlookApi.MAPIFolder folder = NetOffice.OutlookApi.Application.Load(mailbox).Session.GetFolderFromID("cal");
            // The Calendar is built directly with id 1, without the running add-in.
            Calendar calendar = new Calendar(folder, new API(), new CalendarStateContainer { ZalneniaCalendarId = 1 });

            // Calls the private gatherEntrySummaries with a window from today to two days ahead
            // and a chunk size of 2.
            IEnumerable<object> chunks = (IEnumerable<object>)typeof(Calendar).GetMethod("gatherEntrySummaries", NonPublic).Invoke(calendar, new object[] { DateTime.Today, DateTime.Today.AddDays(2), 2 });
            // With size 2, a and b fill the first chunk; c and d fill the second, but e shares
            // their 11:00 start so it joins them, and f stands alone. The first item of each entry
            // is its id.
            Assert.Equal(new[] { "a b", "c d e", "f" }, chunks.Select(c => string.Join(" ", ((List<List<string>>)c.GetType().GetProperty("Entries").GetValue(c)).Select(e => e[0]))));
        }

        /// <summary>
        /// Starts the add-in with a stored login and the folders ("calendar folder-calendar Work")
        /// made on the server for this device, and waits until it has logged in.
        /// </summary>
        static RunningAddin StartLoggedIn(StandInServer server, bool autoSync, string mailbox, params string[] folders)
        {
            // LastAutoSync is set to now so starting does not sync by itself;
            // AssignDeviceInfoIfNeeded supplies the DeviceGuid the folders are linked to.
            StateContainer state = TestState.StoreAccount(s =>
            {
                s.AutoSync = autoSync;
                s.LastAutoSync = DateTime.Now;
                s.AssignDeviceInfoIfNeeded();
            });
            foreach (string[] f in folders.Select(f => f.Split(' ')))
            {
                // "calendar folder-calendar Work" posts to /v1/create_calendar with external_id
                // folder-calendar and Work as the link, title and name.
                server.PostForm("/v1/create_" + f[0], "link=" + f[2] + "&title=" + f[2] + "&name=" + f[2] + "&external_id=" + f[1] + "&device_guid=" + state.DeviceGuid);
            }
            RunningAddin outlook = new RunningAddin(mailbox);
            // A visible sync button marks a finished login; on timeout the add-in is disposed
            // before the exception.
            if (!StandInServer.WaitFor(() => outlook.Visible("syncButton")))
            {
                outlook.Dispose();
                throw new TimeoutException("the add-in did not log in");
            }
            return outlook;
        }

        /// <summary>Clicks Sync Now and waits for the given number of sync signals and the end of the sync.</summary>
        static JToken SyncNow(RunningAddin outlook, StandInServer server, int signals)
        {
            outlook.Click("syncButton");
            // The signal count alone is not enough, since the button shows again only when the
            // add-in has ended its sync.
            Assert.True(StandInServer.WaitFor(() => server.Dump()["sync_signals"].Count() == signals && outlook.Visible("syncButton")));
            return server.Dump();
        }

        static IEnumerable<string> Attendees(JToken entry)
        {
            // Uses external_id when present, otherwise email; ?? works because a missing JObject
            // property reads as null.
            return entry["attendees"].Select(a => a["type"] + " " + (a["external_id"] ?? a["email"]));
        }

        static T Field<T>(object o, string name)
        {
            // GetField returns null for an unknown name, which then throws here.
            return (T)o.GetType().GetField(name, NonPublic).GetValue(o);
        }
    }
}
