/*
 * Tests sign-in, start-up, update checks, logout and state upgrade of the add-in. Each case starts
 * a StandInServer with command-line options and a RunningAddin. It then checks the ribbon buttons,
 * the controller's private fields read by reflection, the state file, and the server's dump of
 * devices, calendars, sockets and sync signals. Accounts are seeded through StoreAccount with auto
 * sync off and an old ApiUrl, which one case checks is replaced by the server's URL. One case uses
 * API directly without the add-in.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalnenia.Controllers;
using Zalnenia.Services;
using Zalnenia.Views;

namespace Zalnenia.Tests
{
    public class SignInTests
    {
        /// <summary>
        /// The sample mailbox's calendar folder path, used as the key in the state's calendar map.
        /// </summary>
        const string CalendarPath = @"\\Mailbox - Alex Doe\Calendar";

        [Fact]
        public void LoginReportsAWrongPasswordThenRegistersProvisionsAndSyncs()
        {
            TestState.Reset();
            using (StandInServer server = new StandInServer())
            using (RunningAddin outlook = new RunningAddin())
            {
                // The wrong password comes first; the form stays open and its message label is
                // polled for the refusal.
                LoginForm form = LogIn(outlook, "wrong");
                Assert.True(StandInServer.WaitFor(() => outlook.Ui.Invoke(() => RunningAddin.Find(form, "m_lblMessage").Text).Contains("Invalid username or password")));
                outlook.SetText(form, "m_txtPassword", "demo-password");
                outlook.PressButton(form, "m_btnLogin");

                // After a successful login, Settings opens directly.
                Form settings = outlook.WaitForForm<Form>(f => f is Settings);
                string json = File.ReadAllText(TestState.StateFile());
                Assert.Equal("demo@example.com", (string)JObject.Parse(json)["username"]);
                // The username is saved, but the password must not appear anywhere in the state
                // file.
                Assert.DoesNotContain("demo-password", json);
                JToken device = server.Dump()["devices"].Single();
                Assert.EndsWith(" - Outlook", (string)device["name"]);
                // Channels are sorted, so the shared presence channel comes before the device's
                // private channel named by its guid.
                Assert.True(StandInServer.WaitFor(() => Channels(server).SequenceEqual(new[] { "presence-DEVICES_1", "private-DEVICE_" + device["guid"] })));

                outlook.Ui.Invoke(() =>
                {
                    foreach (string list in new[] { "m_listCalendars", "m_listAddressBooks" })
                    {
                        CheckedListBox box = (CheckedListBox)RunningAddin.Find(settings, list);
                        // A fresh sample mailbox offers three folders in each list; the first of
                        // each is checked and selected.
                        Assert.Equal(3, box.Items.Count);
                        box.SetItemChecked(0, true);
                        box.SelectedIndex = 0;
                    }
                });
                outlook.PressButton(settings, "m_btnSave");

                // A calendar_sync_end signal shows a sync ran after saving; by then exactly one
                // calendar and one address book exist on the server.
                Assert.True(StandInServer.WaitFor(() => server.Dump()["sync_signals"].Any(s => (string)s["kind"] == "calendar_sync_end")));
                JToken dump = server.Dump();
                Assert.Equal("folder-calendar", (string)dump["calendars"].Single()["external_id"]);
                Assert.Equal("folder-contacts", (string)dump["address_books"].Single()["external_id"]);
                Assert.True(StandInServer.WaitFor(() => outlook.Visible("logoutButton") && outlook.Visible("syncButton")));
            }
        }

        [Fact]
        public void StartWithAStoredAccountLogsInAndSavesTheServersApiUrl()
        {
            StoreAccount();
            using (StandInServer server = new StandInServer())
            using (RunningAddin outlook = new RunningAddin())
            {
                // With a stored account, the add-in logs in on its own; Running also requires the
                // controller state RUNNING.
                Assert.True(StandInServer.WaitFor(() => Running(outlook)));
                Assert.NotNull(Field(outlook, "m_syncTimer"));
                string guid = (string)server.Dump()["devices"].Single()["guid"];
                Assert.True(StandInServer.WaitFor(() => Channels(server).SequenceEqual(new[] { "presence-DEVICES_1", "private-DEVICE_" + guid })));
                // The stored ApiUrl is overwritten with the URL of the server that answered.
                Assert.Equal(server.Url, (string)JObject.Parse(File.ReadAllText(TestState.StateFile()))["apiUrl"]);
            }
        }

        [Fact]
        public void ARefusedStoredPasswordAsksAgainAndCancelLogsOut()
        {
            StoreAccount();
            // The server's password differs from the stored one, so the stored login is refused.
            using (StandInServer server = new StandInServer("--accounts:0:password", "other"))
            using (RunningAddin outlook = new RunningAddin())
            {
                // The login form reopens prefilled with the stored username.
                LoginForm form = outlook.WaitForForm<LoginForm>();
                Assert.Equal("demo@example.com", outlook.Ui.Invoke(() => RunningAddin.Find(form, "m_txtUsername").Text));
                outlook.PressButton(form, "m_btnCancel");

                // Cancel leaves the add-in logged out without registering a device.
                Assert.True(StandInServer.WaitFor(() => outlook.Visible("loginButton")));
                Assert.False(outlook.Visible("logoutButton"));
                Assert.Empty(server.Dump()["devices"]);
            }
        }

        [Fact]
        public void AnAvailableUpdateCarriesOnARequiredOneStopsStart()
        {
            StoreAccount();
            using (StandInServer server = new StandInServer("--latest_version", "2.0.0"))
            using (RunningAddin outlook = new RunningAddin())
            {
                // A newer latest version only offers an update; Cancel carries on with the start.
                Assert.Contains("An update is available", outlook.AnswerMessageBox("Cancel"));
                Assert.True(StandInServer.WaitFor(() => Running(outlook)));
            }

            StoreAccount();
            using (StandInServer server = new StandInServer("--min_version", "2.0.0", "--latest_version", "2.0.0"))
            using (RunningAddin outlook = new RunningAddin())
            {
                // A minimum version above the add-in's own makes the update required; Cancel ends
                // the start before the timer or device registration.
                Assert.Contains("you must update", outlook.AnswerMessageBox("Cancel"));
                Assert.Null(Field(outlook, "m_syncTimer"));
                Assert.False(outlook.Visible("logoutButton"));
                Assert.Empty(server.Dump()["devices"]);
            }
        }

        [Fact]
        public void LogoutStopsTheChannelAndTimerAndWipesTheState()
        {
            StoreAccount();
            using (StandInServer server = new StandInServer())
            using (RunningAddin outlook = new RunningAddin())
            {
                // Logout is clicked only once both channels are subscribed, so their removal can
                // be checked.
                Assert.True(StandInServer.WaitFor(() => Running(outlook) && Channels(server).Length == 2));
                outlook.Click("logoutButton");
                Assert.Contains("logout", outlook.AnswerMessageBox("Yes"));

                Assert.True(StandInServer.WaitFor(() => outlook.Visible("loginButton")));
                Assert.Null(Field(outlook, "m_syncTimer"));
                JObject state = JObject.Parse(File.ReadAllText(TestState.StateFile()));
                // Username and api_key are written as JSON nulls rather than removed.
                Assert.Equal(JTokenType.Null, state["username"].Type);
                Assert.Equal(JTokenType.Null, state["api_key"].Type);
                Assert.True(StandInServer.WaitFor(() => Channels(server).Length == 0));
            }
        }

        [Fact]
        public void ARefusedRegistrationStillEndsTheStart()
        {
            StoreAccount();
            // With zero devices allowed, registration is refused, yet the start still finishes and
            // shows the logout button.
            using (StandInServer server = new StandInServer("--max_devices", "0"))
            using (RunningAddin outlook = new RunningAddin())
            {
                Assert.True(StandInServer.WaitFor(() => outlook.Visible("logoutButton")));
                Assert.Empty(server.Dump()["devices"]);
            }
        }

        [Fact]
        public void AfterAnOutageLogoutAndLoginConnectTheChannelAgain()
        {
            StoreAccount();
            StandInServer gone = new StandInServer();
            using (RunningAddin outlook = new RunningAddin())
            {
                Assert.True(StandInServer.WaitFor(() => Running(outlook) && Channels(gone).Length == 2));
                // Stopping the server makes the push client disconnect; the test waits for that
                // state before a new server starts.
                gone.Dispose();
                FieldInfo pusher = typeof(ControlChannelService).GetField("s_pusher", BindingFlags.NonPublic | BindingFlags.Static);
                Assert.True(StandInServer.WaitFor(() => ((PusherClient.Pusher)pusher.GetValue(null)).State == PusherClient.ConnectionState.Disconnected));

                using (StandInServer server = new StandInServer())
                {
                    outlook.Click("logoutButton");
                    outlook.AnswerMessageBox("Yes");
                    // Logging in again against the new server must subscribe both channels anew.
                    LogIn(outlook, "demo-password");
                    Assert.True(StandInServer.WaitFor(() => Channels(server).Length == 2));
                }
            }
        }

        [Fact]
        public void AFailedUserinfoReplyEndsTheSession()
        {
            TestState.Reset();
            API api = new API();
            bool invalid;
            string url;
            using (StandInServer server = new StandInServer("--latest_version", "2.0.0"))
            {
                // The first login succeeds and records the update URL from the server's newer
                // latest version.
                Assert.True(api.Login("demo@example.com", "demo-password", out invalid, out url));
                Assert.NotNull(api.UpdateAvailableUrl);
            }

            // With the server gone, login fails without marking the credentials invalid, and it
            // clears both authentication and the update URL.
            Assert.False(api.Login("demo@example.com", "demo-password", out invalid, out url));
            Assert.False(invalid);
            Assert.False(api.IsAuthenticated());
            Assert.Null(api.UpdateAvailableUrl);
        }

        [Fact]
        public void AnOlderStateIsUpgradedOnceAnUpgradedOneLoadsPlainly()
        {
            // An older state (not ready) and an upgraded state (ready) are started in turn.
            foreach (bool ready in new[] { false, true })
            {
                StoreAccount(s =>
                {
                    s.V1_1_Ready = ready;
                    s.Calendars.Add(CalendarPath, new CalendarStateContainer() { MAPIFolderPath = CalendarPath, MAPIEntryId = "folder-calendar", SyncEnabled = true });
                });
                using (StandInServer server = new StandInServer())
                using (RunningAddin outlook = new RunningAddin())
                {
                    Assert.True(StandInServer.WaitFor(() => Running(outlook)));
                    JObject state = JObject.Parse(File.ReadAllText(TestState.StateFile()));
                    Assert.True((bool)state["v1_1_ready"]);
                    // Only the older state provisions its enabled calendar on the server and
                    // stores the new id; the upgraded one creates nothing and keeps a null id.
                    Assert.Equal(ready ? 0 : 1, server.Dump()["calendars"].Count());
                    Assert.Equal(ready ? JTokenType.Null : JTokenType.Integer, state["calendars"][CalendarPath]["zalnenia_calendar_id"].Type);
                }
            }
        }

        /// <summary>Saves the seeded account (auto sync off) as the add-in's "Outlook" profile state.</summary>
        static void StoreAccount(Action<StateContainer> change = null)
        {
            TestState.StoreAccount(state =>
            {
                // Overwritten with the server's URL once a login succeeds.
                state.ApiUrl = "http://127.0.0.1:9/old";
                state.AutoSync = false;
                if (change != null)
                {
                    change(state);
                }
            });
            TestState.Forget();
        }

        /// <summary>Waits for the Login button, then logs in as the seeded user with the password.</summary>
        static LoginForm LogIn(RunningAddin outlook, string password)
        {
            // Waits for the Login button, so this also works right after a logout.
            Assert.True(StandInServer.WaitFor(() => outlook.Visible("loginButton")));
            outlook.Click("loginButton");
            LoginForm form = outlook.WaitForForm<LoginForm>();
            outlook.SetText(form, "m_txtUsername", "demo@example.com");
            outlook.SetText(form, "m_txtPassword", password);
            outlook.PressButton(form, "m_btnLogin");
            return form;
        }

        static bool Running(RunningAddin outlook)
        {
            // The button alone can show before the start is over, so the controller's state is
            // checked too.
            return outlook.Visible("logoutButton") && (string)Field(outlook, "m_state") == "RUNNING";
        }

        static object Field(RunningAddin outlook, string name)
        {
            // Reads a private MainController field from the add-in's controller.
            return typeof(MainController).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(outlook.Controller);
        }

        static string[] Channels(StandInServer server)
        {
            // Collects channel names across all sockets and sorts them, so comparisons ignore
            // socket and subscription order.
            return server.Dump()["sockets"].SelectMany(s => ((JObject)s["channels"]).Properties().Select(p => p.Name)).OrderBy(n => n).ToArray();
        }
    }
}
