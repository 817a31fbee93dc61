using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalnenia.Controllers;

namespace Zalnenia.Tests
{
    // Commands sent to the device's private channel through the server stand-in, answered by the
    // ControlChannelService that MainController starts after the automatic login.
    public class RemoteControlTests
    {
        /// <summary>
        /// These paths are the keys of the stored folders, and
        /// FolderInfoListsTheFoldersOrTheSharedOne expects them as the first names in the device's
        /// folder lists.
        /// </summary>
        const string CALENDAR = @"\\Mailbox - Alex Doe\Calendar", CONTACTS = @"\\Mailbox - Alex Doe\Contacts";

        // Stored credentials with the default calendar and contacts enabled, plus stale entries.
        static RunningAddin StartLoggedIn(StandInServer server, int staleCalendars = 0)
        {
            // The state is written before the add-in starts, so the add-in logs in automatically
            // from it. AutoSync is off, so the sync signals counted later come only from the
            // commands the tests send.
            TestState.StoreAccount(state =>
            {
                state.AutoSync = state.V1_1_Ready = false;
                state.Calendars[CALENDAR] = new CalendarStateContainer { SyncEnabled = true, MAPIEntryId = "folder-calendar", MAPIFolderPath = CALENDAR };
                state.AddressBooks[CONTACTS] = new AddressBookStateContainer { SyncEnabled = true, MAPIEntryId = "folder-contacts", MAPIFolderPath = CONTACTS };
                // The stale calendars have SyncEnabled left false. They only make the saved state
                // larger: with 15 of them, FETCH_CONFIG has to split its reply into chunks.
                for (int i = 0; i < staleCalendars; i++)
                {
                    state.Calendars[@"\\Old\" + i] = new CalendarStateContainer { MAPIEntryId = "old" + i, MAPIFolderPath = @"\\Old\" + i };
                }
            });
            RunningAddin outlook = new RunningAddin();
            // The test waits for exactly one client-STARTUP on the device's channel and for
            // m_state RUNNING. Only then is the device listening, so the commands sent next are
            // not lost.
            Assert.True(StandInServer.WaitFor(() => Answers(server, "client-STARTUP").Count == 1 && State(outlook) == "RUNNING"));
            return outlook;
        }

        static string State(RunningAddin outlook)
        {
            return (string)typeof(MainController).GetField("m_state", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(outlook.Controller);
        }

        static string Channel()
        {
            // The channel name is rebuilt from the current DeviceGuid on every call rather than
            // kept.
            return "private-DEVICE_" + StateContainer.Instance.DeviceGuid;
        }

        static void Send(StandInServer server, string ev, object data)
        {
            // delivered is the number of sockets subscribed to the channel. Requiring 1 checks
            // that the device's socket, and only that socket, received the command.
            Assert.Equal(1, (int)server.Post("/stub/send", new { channel = Channel(), @event = ev, data = data })["delivered"]);
        }

        // The data of the events the device sent, or of those answering the request id.
        static List<JToken> Answers(StandInServer server, string ev, string requestId = null)
        {
            return server.Get("/stub/events?channel=" + Uri.EscapeDataString(Channel()) + "&event=" + ev)["events"].Select(e => e["data"])
                .Where(d => requestId == null || (d is JObject && (string)d["request_id"] == requestId)).ToList();
        }

        static JToken Answer(StandInServer server, string ev, string requestId)
        {
            // Single requires exactly one answer per request id, so a duplicated acknowledgement
            // fails the test.
            Assert.True(StandInServer.WaitFor(() => Answers(server, ev, requestId).Count > 0), "no " + ev);
            return Answers(server, ev, requestId).Single();
        }

        static bool Stopped(StandInServer server, RunningAddin outlook)
        {
            // Stopped needs both the controller's state and the server's view: no socket may
            // remain open, so the device must also have closed its channel connection.
            return State(outlook) == "STOPPED" && !server.Dump()["sockets"].Any();
        }

        [Fact]
        public void HeloAnswersReloadRestartsAndStopStops()
        {
            using (StandInServer server = new StandInServer())
            using (RunningAddin outlook = StartLoggedIn(server))
            {
                Send(server, "client-HELO", new { request_id = "h1" });
                // HELO_ACK carries the device's guid as uuid.
                Assert.True(StandInServer.WaitFor(() => (string)Answers(server, "client-HELO_ACK").Single()["uuid"] == StateContainer.Instance.DeviceGuid));

                // The socket id is noted before RELOAD. A different single socket afterwards shows
                // that the reload reconnected instead of keeping the old connection.
                string socket = (string)server.Dump()["sockets"].Single()["socket_id"];
                Send(server, "client-RELOAD", new { request_id = "r1" });
                // Two STARTUP events: one from the first start and one from the restart that
                // RELOAD causes.
                Assert.True(StandInServer.WaitFor(() => Answers(server, "client-STARTUP").Count == 2 && State(outlook) == "RUNNING"));
                Assert.NotEqual(socket, (string)server.Dump()["sockets"].Single()["socket_id"]);

                Send(server, "client-STOP", new { request_id = "s1" });
                Assert.True(StandInServer.WaitFor(() => Stopped(server, outlook)));
            }
        }

        [Fact]
        public void StartupFromAnotherSocketIsAnsweredAndStopsTheDevice()
        {
            using (StandInServer server = new StandInServer())
            using (RunningAddin outlook = StartLoggedIn(server))
            {
                // The socket_id is not the device's own, so the STARTUP looks like another
                // instance starting on the same channel. The device acknowledges it and then
                // stops.
                Send(server, "client-STARTUP", new { request_id = "s1", socket_id = "other.1" });
                Answer(server, "client-STARTUP_ACK", "s1");
                Assert.True(StandInServer.WaitFor(() => Stopped(server, outlook)));
            }
        }

        [Fact]
        public void KillDeviceAcknowledgesWipesTheStateAndOffersLogin()
        {
            using (StandInServer server = new StandInServer())
            using (RunningAddin outlook = StartLoggedIn(server))
            {
                Assert.False(outlook.Visible("loginButton"));
                Send(server, "client-KILL_DEVICE", new { request_id = "k1" });
                Answer(server, "client-KILL_DEVICE_ACK", "k1");
                // The kill leaves the add-in stopped and offering login again.
                Assert.True(StandInServer.WaitFor(() => outlook.Visible("loginButton") && Stopped(server, outlook)));
                JObject saved = JObject.Parse(File.ReadAllText(TestState.StateFile()));
                // The state file keeps its shape, but api_key is null and no calendars remain.
                Assert.Equal(JTokenType.Null, saved["api_key"].Type);
                Assert.Empty((JObject)saved["calendars"]);
            }
        }

        [Fact]
        public void SyncCommandsRunTheSyncOrReportThatItCouldNotStart()
        {
            using (StandInServer server = new StandInServer())
            using (RunningAddin outlook = StartLoggedIn(server))
            {
                // signals counts the server's sync signals of one kind. ended also waits for the
                // sync button to be enabled again, so the next command is not sent while a sync is
                // still running.
                Func<string, int> signals = kind => server.Dump()["sync_signals"].Count(s => (string)s["kind"] == kind);
                Func<int, int, bool> ended = (calendars, addressBooks) => signals("calendar_sync_end") == calendars && signals("address_book_sync_end") == addressBooks
                    && outlook.Ui.Invoke(() => outlook.Host.IsRibbonButtonEnabled("syncButton"));

                Send(server, "client-FULL_SYNC", new { request_id = "f1" });
                Assert.Equal("full_sync_complete", (string)Answer(server, "client-FULL_SYNC_ACK", "f1")["result"]);
                // The full sync covers the one calendar and the one address book that
                // StartLoggedIn enabled, giving one end signal of each kind.
                Assert.True(StandInServer.WaitFor(() => ended(1, 1)));

                // The server holds a single calendar after the full sync, and its id is what
                // CALENDAR_SYNC addresses.
                Send(server, "client-CALENDAR_SYNC", new { request_id = "c1", zalnenia_calendar_id = (int)server.Dump()["calendars"].Single()["id"] });
                Assert.Equal("sync_finished", (string)Answer(server, "client-CALENDAR_SYNC_ACK", "c1")["result"]);
                Assert.True(StandInServer.WaitFor(() => ended(2, 1)));

                Send(server, "client-ADDRESS_BOOK_SYNC", new { request_id = "a1", zalnenia_address_book_id = (int)server.Dump()["address_books"].Single()["id"] });
                Assert.Equal("sync_finished", (string)Answer(server, "client-ADDRESS_BOOK_SYNC_ACK", "a1")["result"]);
                Assert.True(StandInServer.WaitFor(() => ended(2, 2)));

                // Setting the private m_syncing flag by reflection makes the controller treat a
                // sync as already running. The next FULL_SYNC is therefore refused with "Unable to
                // start"; the flag stays set until the add-in is disposed.
                typeof(MainController).GetField("m_syncing", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(outlook.Controller, true);
                Send(server, "client-FULL_SYNC", new { request_id = "f2" });
                Assert.Equal("Unable to start", (string)Answer(server, "client-FULL_SYNC_ACK", "f2")["message"]);
            }
        }

        // sendLargeBlob: over 3000 characters, full 3000-character chunks then the count; else one message.
        [Fact]
        public void FetchConfigSendsTheStateInChunksAndSaveConfigReplacesItAndRestarts()
        {
            // For example, a 7000-character state would arrive as chunks of 3000, 3000 and 1000
            // characters, then a separate message with chunk_count 3.
            using (StandInServer server = new StandInServer())
            using (RunningAddin outlook = StartLoggedIn(server, 15))
            {
                Send(server, "client-FETCH_CONFIG", new { request_id = "f1" });
                // The wait ends on the message that carries chunk_count. The test then reads all
                // the answers again, and that message is the last of them.
                Assert.True(StandInServer.WaitFor(() => Answers(server, "client-FETCH_CONFIG_ACK", "f1").Any(d => d["chunk_count"] != null)));
                List<JToken> chunks = Answers(server, "client-FETCH_CONFIG_ACK", "f1");
                int count = (int)chunks.Last()["chunk_count"];
                // The chunks are sorted by their index before joining, so reassembly does not
                // depend on the order the server lists them in.
                string[] data = chunks.Take(chunks.Count - 1).OrderBy(d => (int)d["chunk"]).Select(d => (string)d["data"]).ToArray();
                // count above 1 shows that the state was really split, and every chunk but the
                // last must be exactly 3000 characters.
                Assert.True(count > 1 && count == data.Length && data.Take(count - 1).All(d => d.Length == 3000));
                JObject config = (JObject)JObject.Parse(string.Concat(data))["result"];
                // The exported api_key is encrypted, and decrypting it gives back the password the
                // account logged in with.
                Assert.Equal("demo-password", Crypt.Decrypt((string)config["api_key"], "API_KEY_OBFUSCATION_KEY_PLACEHOLDER"));

                // Removing the stale calendars shrinks the state. The new device name makes the
                // effect of the saved config visible both on the server and in the state file.
                config["calendars"] = new JObject(((JObject)config["calendars"]).Properties().Where(p => !p.Name.StartsWith(@"\\Old")));
                config["device_name"] = "blob-device";
                server.Post("/stub/blob", new { key = "config-1", content = config.ToString() });
                Send(server, "client-SAVE_CONFIG", new { request_id = "s1", config_blob_key = "config-1" });
                Answer(server, "client-SAVE_CONFIG_ACK", "s1");
                Assert.True(StandInServer.WaitFor(() => Answers(server, "client-STARTUP").Count == 2 && State(outlook) == "RUNNING"));
                // The device registers under the saved name with " - Outlook" appended.
                Assert.Equal("blob-device - Outlook", (string)server.Dump()["devices"].Single()["name"]);
                Assert.Equal("blob-device", (string)JObject.Parse(File.ReadAllText(TestState.StateFile()))["device_name"]);

                Send(server, "client-FETCH_CONFIG", new { request_id = "f2" });
                JToken single = Answer(server, "client-FETCH_CONFIG_ACK", "f2");
                // Without the stale calendars the state fits in one message: chunk 0 with
                // chunk_count 1 and the data inline, with no separate count message.
                Assert.Equal(new[] { 0, 1 }, new[] { (int)single["chunk"], (int)single["chunk_count"] });
                Assert.Equal("blob-device", (string)JObject.Parse((string)single["data"])["result"]["device_name"]);

                // A blob that is no state logs the device out.
                server.Post("/stub/blob", new { key = "config-2", content = "not a state" });
                Send(server, "client-SAVE_CONFIG", new { request_id = "s2", config_blob_key = "config-2" });
                Answer(server, "client-SAVE_CONFIG_ACK", "s2");
                Assert.True(StandInServer.WaitFor(() => outlook.Visible("loginButton")));
                Assert.Equal(JTokenType.Null, JObject.Parse(File.ReadAllText(TestState.StateFile()))["api_key"].Type);
            }
        }

        [Fact]
        public void FolderInfoListsTheFoldersOrTheSharedOne()
        {
            using (StandInServer server = new StandInServer())
            using (RunningAddin outlook = StartLoggedIn(server))
            {
                // These requests carry no request_id, so answers cannot be matched by id. The
                // helper counts the ACKs before sending, waits for one more, and returns the names
                // from that new one.
                Func<string, object, string[]> names = (ev, data) =>
                {
                    int n = Answers(server, ev + "_ACK").Count;
                    Send(server, ev, data);
                    Assert.True(StandInServer.WaitFor(() => Answers(server, ev + "_ACK").Count == n + 1));
                    return Answers(server, ev + "_ACK")[n].Select(f => (string)f["name"]).ToArray();
                };
                // include_all_folders is sent as a string. With "true", the archive folder is
                // listed after the mailbox's folders; with "false", only the mailbox's folders are
                // listed.
                Assert.Equal(new[] { CALENDAR, CALENDAR + @"\Team Calendar", @"\\Archive\Archived Calendar" }, names("client-FETCH_CALENDAR_INFO", new { include_all_folders = "true" }));
                Assert.Equal(new[] { CALENDAR, CALENDAR + @"\Team Calendar" }, names("client-FETCH_CALENDAR_INFO", new { include_all_folders = "false" }));
                Assert.Equal(new[] { CONTACTS, CONTACTS + @"\Suppliers", @"\\Archive\Archived Contacts" }, names("client-FETCH_ADDRESS_BOOK_INFO", new { include_all_folders = "true" }));
                // With shared_name, the answer lists only that shared book, under a shared_ab:
                // prefixed name.
                Assert.Equal(new[] { @"shared_ab:\\sam@example.com" }, names("client-FETCH_ADDRESS_BOOK_INFO", new { shared_name = "sam@example.com" }));

                // generateErrorResponse: the error carries the request id.
                Send(server, "client-FETCH_CALENDAR_INFO", new { request_id = "c1", shared_name = "Nobody Known" });
                JToken error = Answer(server, "client-FETCH_CALENDAR_INFO_ACK", "c1");
                // An unknown shared name gives error true, and the message names what was asked
                // for.
                Assert.True((bool)error["error"] && ((string)error["message"]).Contains("Nobody Known"));
            }
        }

        // addLogLine: lines cut to 350 characters, sent 20 at a time, the rest by the timer.
        [Fact]
        public void EnableLoggingStreamsTheLogInTruncatedLinesAndBatchesOfTwenty()
        {
            using (StandInServer server = new StandInServer())
            using (RunningAddin outlook = StartLoggedIn(server))
            {
                Send(server, "client-ENABLE_LOGGING", new { request_id = "e1" });
                Answer(server, "client-ENABLE_LOGGING_ACK", "e1");
                // 400 characters are over the limit, so the line becomes 338 characters plus the
                // 12 of " (TRUNCATED)", 350 in all.
                Log.debug(new string('x', 400));
                // The 46 lines logged here are more than two batches of 20. At least one batch is
                // therefore full, and the rest arrives by the timer.
                for (int i = 0; i < 45; i++)
                {
                    Log.debug("remote line " + i);
                }

                Func<List<string[]>> batches = () => Answers(server, "client-LOG_LINES").Select(d => d["lines"].Select(l => (string)l).ToArray()).ToList();
                Assert.True(StandInServer.WaitFor(() => batches().Any(b => b.Contains("remote line 44"))));
                string[] lines = batches().SelectMany(b => b).ToArray();
                Assert.Contains(new string('x', 338) + " (TRUNCATED)", lines);
                // The numbered lines must arrive once each and in logging order, across all the
                // batches.
                Assert.Equal(Enumerable.Range(0, 45).Select(i => "remote line " + i), lines.Where(l => l.StartsWith("remote line ")));
                Assert.Contains(batches(), b => b.Length == 20);
                Assert.All(batches(), b => Assert.InRange(b.Length, 1, 20));
            }
        }

        // Job 11: Log's lines reach log_upload until the server answers not to continue.
        [Fact]
        public void LogLinesReachLogUploadUntilTheServerSaysNotToContinue()
        {
            TestState.Reset();
            using (StandInServer server = new StandInServer("--log_uploads_continue", "false"))
            using (RunningAddin outlook = new RunningAddin())
            {
                Func<string, bool> uploaded = text => server.Dump()["log_lines"].Any(l => (string)l["text"] == text);
                // A line of this add-in's, not one still queued from an earlier test.
                string before = "before the server said stop " + Guid.NewGuid();
                Log.debug(before);
                // The first upload goes through, and the server's answer to it stops uploads. A
                // line logged after that must not arrive within the wait given by 12.
                Assert.True(StandInServer.WaitFor(() => uploaded(before)));
                Log.debug("after the server said stop");
                Assert.False(StandInServer.WaitFor(() => uploaded("after the server said stop"), 12));
            }
        }

        // An upload's own request line is not uploaded in turn: left idle, the add-in stops posting.
        [Fact]
        public void UploadsComeToAnEndWhenNothingIsLogged()
        {
            TestState.Reset();
            using (StandInServer server = new StandInServer())
            using (RunningAddin outlook = new RunningAddin())
            {
                Func<JToken[]> lines = () => server.Dump()["log_lines"].ToArray();
                string own = "idle from here " + Guid.NewGuid();
                Log.debug(own);
                Assert.True(StandInServer.WaitFor(() => lines().Any(l => (string)l["text"] == own)));
                // The pause lets uploads that were already triggered finish before the line count
                // is taken. After that the count must stay the same.
                System.Threading.Thread.Sleep(6000);
                int count = lines().Length;
                Assert.False(StandInServer.WaitFor(() => lines().Length > count, 12));
                // If the upload's own request line were logged and uploaded, each upload would
                // cause another, and posting would never stop.
                Assert.DoesNotContain(lines(), l => ((string)l["text"]).Contains("/v1/log_upload"));
            }
        }

        // A failed post (401) stops uploads for good, a later login included, until Logout.
        [Fact]
        public void PostLogLinesStopsForGoodAfterARefusal()
        {
            TestState.Reset();
            using (StandInServer server = new StandInServer())
            {
                string[] posted = { "anonymous", "refused", "after login", "after logout" };
                API api = new API();
                Action<int> post = i => api.PostLogLines(new[] { new API.LogLine { Text = posted[i] } });
                string url;
                int id;
                bool invalid;

                // The sequence is: an anonymous post is accepted; after a failed login, the post
                // is refused and uploads stop; they stay stopped after a good login; only Logout
                // lets "after logout" through.
                post(0);
                Assert.False(api.LoginAndFetchApiUrl("demo@example.com", "wrong", out url, out id, out invalid));
                post(1);
                Assert.True(api.LoginAndFetchApiUrl("demo@example.com", "demo-password", out url, out id, out invalid));
                post(2);
                api.Logout();
                post(3);
                // Filtering on the posted texts ignores any other log lines the API uploaded along
                // the way.
                Assert.Equal(new[] { "anonymous", "after logout" }, server.Dump()["log_lines"].Select(l => (string)l["text"]).Where(posted.Contains));
            }
        }
    }
}
