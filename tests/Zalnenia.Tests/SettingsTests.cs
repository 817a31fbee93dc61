/*
 * Tests the add-in's Settings form. One case runs end to end against a StandInServer and a
 * RunningAddin; the others build the form directly on the shared UI thread from hand-made Calendar
 * and AddressBook models. The end-to-end case drives the form through its named controls and
 * answers the shared-folder prompts and the message box. It then checks both the server dump and
 * the saved state file. The direct cases read the models after Save, and one reads the form's
 * private scratch list by reflection. The helpers at the bottom touch controls, so callers run
 * them inside Ui.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalnenia.Models;
using OutlookStandIn;
using Zalnenia.Views;

namespace Zalnenia.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsSaveProvisionsLinksAndAddsSharedFolders()
        {
            TestState.StoreAccount();
            // Seeds a sync-enabled calendar under a path named Gone, which the state file must no
            // longer contain after Save.
            StateContainer.Instance.Calendars.Add("\\\\Gone\\Calendar", new CalendarStateContainer { MAPIFolderPath = "\\\\Gone\\Calendar", SyncEnabled = true });
            StateContainer.Instance.Save();
            using (StandInServer server = new StandInServer())
            using (RunningAddin outlook = new RunningAddin())
            {
                // The server calendar Team exists before the form opens, so the server drop-down
                // can list it; its id is used below to pick that exact item.
                int teamId = (int)server.PostForm("/v1/create_calendar", "link=Team&title=Team&external_id=elsewhere&device_guid=x&type=OutlookCalendar&enabled=true")["calendar_id"];
                // The button is clicked only once the ribbon reports it enabled; clicking earlier
                // would do nothing.
                Assert.True(StandInServer.WaitFor(() => outlook.Ui.Invoke(() => outlook.Host.IsRibbonButtonEnabled("settingsButton"))));

                outlook.Click("settingsButton");
                // Click only posts the press, because the form is modal; WaitForForm polls until
                // it is visible.
                Settings settings = outlook.WaitForForm<Settings>();
                CheckedListBox calendars = (CheckedListBox)RunningAddin.Find(settings, "m_listCalendars");
                CheckedListBox addressBooks = (CheckedListBox)RunningAddin.Find(settings, "m_listAddressBooks");
                outlook.Ui.Invoke(() =>
                {
                    // \\Mailbox - Alex Doe\Calendar as a new server calendar named Work
                    calendars.SelectedIndex = 0;
                    ((CheckBox)RunningAddin.Find(settings, "m_cbCalendarEnabled")).Checked = true;
                    // Row 0 has no server calendar chosen, so saving must create one with this
                    // name.
                    RunningAddin.Find(settings, "m_txtCalendarName").Text = "Work";
                    // the user moving on to another control validates the bound check box
                    settings.ValidateChildren();
                    // the Team Calendar folder linked to the existing server calendar
                    calendars.SelectedIndex = 1;
                    ComboBox onServer = (ComboBox)RunningAddin.Find(settings, "m_cbCalendarsOnServer");
                    // Single throws unless exactly one listed server calendar has Team's id.
                    onServer.SelectedItem = onServer.Items.OfType<API.CalendarItem>().Single(c => c.id == teamId);
                    ((CheckBox)RunningAddin.Find(settings, "m_cbCalendarEnabled")).Checked = true;
                    // the Contacts folder as a new address book named People
                    addressBooks.SelectedIndex = 0;
                    ((CheckBox)RunningAddin.Find(settings, "m_cbAddressBookEnabled")).Checked = true;
                    // The first address book row gets a new server address book with this name.
                    RunningAddin.Find(settings, "m_txtAddressBookName").Text = "People";
                    ((CheckBox)RunningAddin.Find(settings, "m_cbAutoSync")).Checked = false;
                    // This commits the address book and auto-sync edits before the shared-folder
                    // prompts open on top of the form.
                    settings.ValidateChildren();
                });

                // The second call adds a shared address book, and the third uses an unknown name,
                // so it must return the error text from the message box.
                addShared(outlook, settings, "btnAddSharedCalendar", "Sam Shared");
                addShared(outlook, settings, "btnAddSharedAddressBook", "sam@example.com");
                Assert.Contains("unable to find that shared calendar", addShared(outlook, settings, "btnAddSharedCalendar", "Nobody Known", true));
                // The count includes the added shared calendar, while the failed name must not
                // have added a row.
                Assert.Equal(4, outlook.Ui.Invoke(() => calendars.Items.Count));

                // Saving provisions on the server asynchronously, so the dump is polled below
                // rather than read at once.
                outlook.PressButton(settings, "m_btnSave");

                // Finds a server calendar by title, or null.
                Func<JToken, string, JToken> named = (dump, name) => dump["calendars"].FirstOrDefault(c => (string)c["title"] == name);
                // Waits for the last expected results: the shared calendar, titled with its
                // "shared:" path, and both address books.
                Assert.True(StandInServer.WaitFor(() => named(server.Dump(), "shared:\\\\Sam Shared") != null && server.Dump()["address_books"].Count() == 2));
                JToken stored = server.Dump();
                Assert.Equal("folder-calendar", (string)named(stored, "Work")["external_id"]);
                // Team was created with another external id, so linking it rewrites that id to the
                // folder's entry id and enables it.
                Assert.Equal("folder-team-calendar", (string)named(stored, "Team")["external_id"]);
                Assert.True((bool)named(stored, "Team")["enabled"]);
                Assert.Equal("shared:\\\\Sam Shared", (string)named(stored, "shared:\\\\Sam Shared")["external_id"]);
                Assert.Contains(stored["address_books"], b => (string)b["name"] == "People" && (string)b["external_id"] == "folder-contacts");
                Assert.Contains(stored["address_books"], b => (string)b["external_id"] == "shared_ab:\\\\sam@example.com");

                // The add-in's own state file shows that Save persisted the unchecked auto-sync
                // box and the shared calendar's enabled flag.
                JObject state = JObject.Parse(System.IO.File.ReadAllText(TestState.StateFile()));
                Assert.False((bool)state["auto_sync"]);
                Assert.True((bool)state["calendars"]["shared:\\\\Sam Shared"]["sync_enabled"]);
                // The Gone entry matches no listed calendar, so saving drops it.
                Assert.Null(state["calendars"]["\\\\Gone\\Calendar"]);
            }
        }

        [Fact]
        public void SaveWritesTheScratchBackByIndexAndDropsUncheckedSharedCalendars()
        {
            // No server or add-in runs here: the form is built from the three calendars below and
            // given one server calendar, Team with id 5.
            TestState.Reset();
            {
                UiThread ui = RunningAddin.SharedUi;
                List<Calendar> calendars = new List<Calendar>
                {
                    calendar("folder-calendar", null, false, null),
                    calendar(null, "shared:\\\\Sam Shared", true, 9),
                    calendar("folder-team-calendar", null, true, 5),
                };
                Settings settings = ui.Invoke(() => show(calendars, new API.CalendarItem { id = 5, Name = "Team" }));
                ui.Invoke(() =>
                {
                    // Row 0 is enabled and named, and row 1, the shared calendar, is unchecked;
                    // Save is then pressed in the same Invoke.
                    select(settings, 0, true);
                    RunningAddin.Find(settings, "m_txtCalendarName").Text = "Work";
                    select(settings, 1, false);
                    settings.ValidateChildren();
                    ((Button)RunningAddin.Find(settings, "m_btnSave")).PerformClick();
                });

                // The unchecked shared calendar is removed from the caller's list. The team folder
                // therefore moves from index 2 to 1 and must still carry its own link (id 5). This
                // shows the scratch rows were written back to the right models.
                Assert.Equal(2, calendars.Count);
                Assert.True(calendars[0].Storage.SyncEnabled);
                Assert.Equal("Work", calendars[0].Storage.ZalneniaCalendarName);
                // No server calendar was chosen for Work, so it has no id.
                Assert.Null(calendars[0].Storage.ZalneniaCalendarId);
                Assert.Equal("folder-team-calendar", calendars[1].GetExternalId());
                Assert.True(calendars[1].Storage.SyncEnabled);
                Assert.Equal(5, calendars[1].Storage.ZalneniaCalendarId);
            }
        }

        [Fact]
        public void TheServerDropDownPreselectsTheLinkedCalendarElseNew()
        {
            // Row 0 is linked to id 7, which the server lists. Row 1 is linked to id 9, which it
            // does not.
            TestState.Reset();
            {
                UiThread ui = RunningAddin.SharedUi;
                List<Calendar> calendars = new List<Calendar> { calendar("folder-calendar", null, true, 7), calendar("folder-team-calendar", null, true, 9) };
                Settings settings = ui.Invoke(() => show(calendars, new API.CalendarItem { id = 3, Name = "Other" }, new API.CalendarItem { id = 7, Name = "Linked" }));
                ComboBox onServer = (ComboBox)RunningAddin.Find(settings, "m_cbCalendarsOnServer");
                // The form keeps its edits in a private scratch list; ZalneniaCalendarId is read
                // by reflection on each item's runtime type.
                System.Collections.IList scratch = (System.Collections.IList)typeof(Settings).GetField("m_calendarsScratch", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(settings);
                Func<int, object> scratchId = i => scratch[i].GetType().GetProperty("ZalneniaCalendarId").GetValue(scratch[i]);

                ui.Invoke(() => select(settings, 0, true));
                // A linked row preselects its own server calendar and locks the drop-down.
                Assert.Equal(7, ui.Invoke(() => ((API.CalendarItem)onServer.SelectedItem).id));
                Assert.False(ui.Invoke(() => onServer.Enabled));
                Assert.Equal(7, scratchId(0));

                ui.Invoke(() => select(settings, 1, true));
                // Id 9 is not on the server, so the drop-down falls back to the new-calendar entry
                // and the scratch id is cleared.
                Assert.Equal("New Calendar...", ui.Invoke(() => onServer.SelectedItem.ToString()));
                Assert.Null(scratchId(1));
                // The form is closed without saving, so the models stay unchanged.
                ui.Invoke(() => settings.Close());
            }
        }

        [Fact]
        public void SaveLinksTheAddressBookChosenInTheDropDown()
        {
            TestState.Reset();
            UiThread ui = RunningAddin.SharedUi;
            NetOffice.OutlookApi.Application outlook = NetOffice.OutlookApi.Application.Load(System.IO.Path.Combine(StandInServer.RepoRoot(), "stubs", "Outlook", "mailbox.sample.json"));
            AddressBook book = new AddressBook(outlook.Session.GetFolderFromID("folder-contacts"), new API());
            // Both server address books are named Contacts, so only the id can show which one was
            // chosen.
            List<API.AddressBookItem> onServer = new List<API.AddressBookItem> { new API.AddressBookItem { id = 4, Name = "Contacts" }, new API.AddressBookItem { id = 6, Name = "Contacts" } };
            Settings settings = ui.Invoke(() => new Settings(null, new List<Calendar>(), new List<AddressBook> { book }, new List<API.CalendarItem>(), onServer));
            ui.Invoke(() =>
            {
                settings.Show();
                ((CheckedListBox)RunningAddin.Find(settings, "m_listAddressBooks")).SelectedIndex = 0;
                ((ComboBox)RunningAddin.Find(settings, "m_cbAddressBooksOnServer")).SelectedItem = onServer[1];
                ((Button)RunningAddin.Find(settings, "m_btnSave")).PerformClick();
            });

            // Id 6 proves the selected item was stored, not the first match by name.
            Assert.Equal(6, book.Storage.ZalneniaAddressBookId);
            Assert.Equal("Contacts", book.Storage.ZalneniaAddressBookName);
        }

        [Fact]
        public void ANewServerIdResetsTheCalendarsSyncState()
        {
            TestState.Reset();
            Calendar model = calendar("folder-calendar", null, true, 5);
            model.Storage.State = "synced";
            model.Storage.ZalneniaCalendarName = "A";

            // Same id with a new name: only the name changes and the sync state is kept.
            model.SetZalneniaCalendarIdAndName(5, "B");
            Assert.Equal("synced", model.Storage.State);
            Assert.Equal("B", model.Storage.ZalneniaCalendarName);

            // A different id resets the state to "initial".
            model.SetZalneniaCalendarIdAndName(7, "C");
            Assert.Equal(7, model.Storage.ZalneniaCalendarId);
            Assert.Equal("initial", model.Storage.State);
            Assert.Equal("C", model.Storage.ZalneniaCalendarName);

            model.Storage.State = "synced";
            // A null id with the unchanged name keeps the link (id stays 7); a null id with a new
            // name clears it and resets the state.
            model.SetZalneniaCalendarIdAndName(null, "C");
            Assert.Equal(7, model.Storage.ZalneniaCalendarId);
            model.SetZalneniaCalendarIdAndName(null, "D");
            Assert.Null(model.Storage.ZalneniaCalendarId);
            Assert.Equal("initial", model.Storage.State);
        }

        /// <summary>
        /// Loaded from the sample mailbox on first use and reused for every calendar built here.
        /// </summary>
        private static NetOffice.OutlookApi.Application s_outlook;

        /// <summary>
        /// With an entry id, the folder comes from the sample mailbox; otherwise it is the shared
        /// recipient's default calendar. A given sharedPath replaces the folder path as the state
        /// key.
        /// </summary>
        private static Calendar calendar(string entryId, string sharedPath, bool enabled, int? id)
        {
            if (s_outlook == null)
            {
                s_outlook = NetOffice.OutlookApi.Application.Load(System.IO.Path.Combine(StandInServer.RepoRoot(), "stubs", "Outlook", "mailbox.sample.json"));
            }
            var session = s_outlook.Session;
            var folder = entryId != null ? session.GetFolderFromID(entryId) : session.GetSharedDefaultFolder(session.CreateRecipient("Sam Shared"), NetOffice.OutlookApi.Enums.OlDefaultFolders.olFolderCalendar);
            var storage = new CalendarStateContainer { MAPIFolderPath = sharedPath ?? folder.FolderPath, MAPIEntryId = folder.EntryID, SyncEnabled = enabled, ZalneniaCalendarId = id };
            return new Calendar(folder, new API(), storage);
        }

        private static Settings show(List<Calendar> calendars, params API.CalendarItem[] onServer)
        {
            // No address books on either side; the first argument is null.
            Settings settings = new Settings(null, calendars, new List<AddressBook>(), onServer.ToList(), new List<API.AddressBookItem>());
            settings.Show();
            return settings;
        }

        /// <summary>
        /// Selects a calendar row and sets its enabled box; ValidateChildren commits the box before
        /// anything else changes the selection.
        /// </summary>
        private static void select(Settings settings, int index, bool enabled)
        {
            ((CheckedListBox)RunningAddin.Find(settings, "m_listCalendars")).SelectedIndex = index;
            ((CheckBox)RunningAddin.Find(settings, "m_cbCalendarEnabled")).Checked = enabled;
            settings.ValidateChildren();
        }

        /// <summary>Adds a shared folder by name through the prompt; returns the error shown, if any.</summary>
        private static string addShared(RunningAddin outlook, Settings settings, string button, string name, bool fails = false)
        {
            // PerformClick does not return while the prompt is open, so it runs through
            // BeginInvoke and this flag marks when it has returned.
            bool returned = false;
            outlook.Ui.BeginInvoke(() =>
            {
                ((Button)RunningAddin.Find(settings, button)).PerformClick();
                returned = true;
            });
            // The prompt is found by its caption prefix.
            Form prompt = outlook.WaitForForm<Form>(f => f.Text.StartsWith("Zalnenia: Add Shared"));
            outlook.Ui.Invoke(() =>
            {
                // Single fails unless the prompt has exactly one text box and one button.
                RunningAddin.Descendants(prompt).OfType<TextBox>().Single().Text = name;
                RunningAddin.Descendants(prompt).OfType<Button>().Single().PerformClick();
            });
            // Only a failing name is expected to raise a message box, which is answered with OK.
            string error = fails ? outlook.AnswerMessageBox("OK") : null;
            // Waits for the click handler to finish, so the next call does not start while this
            // one is still running.
            Assert.True(StandInServer.WaitFor(() => returned));
            return error;
        }
    }
}
