/*
 * Connects this device to Pusher, listens for remote-control events on a private per-device
 * channel, and answers each command with a matching *_ACK event after calling into MainController.
 * Start creates the connection and subscriptions, and Stop tears them down. The Pusher instance is
 * static, so Start can only run again after Stop has cleared it. Sync, config and folder-info
 * commands run on background workers and reply from there, while the rest run on the event thread.
 * Log lines are buffered and sent only for 60 seconds after each ENABLE_LOGGING command, flushed
 * at 20 lines or by a 10-second timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

using Zalnenia.Controllers;

using PusherClient;

using Newtonsoft.Json;

namespace Zalnenia.Services
{
    public class ControlChannelService
    {
        /// <summary>
        /// Shared by every instance of this class; Start throws while it is set, and Stop resets it
        /// to null.
        /// </summary>
        static protected Pusher s_pusher = null;
        
        /// <summary>
        /// The per-device channel that both receives commands and carries every reply; it stays
        /// null until Start subscribes.
        /// </summary>
        protected Channel m_channel = null;
        /// <summary>
        /// Used only to log how many members are online once subscribed.
        /// </summary>
        protected PresenceChannel m_presenceChannel = null;
        
        internal MainController m_mainController = null;

        /// <summary>
        /// A 500-character line becomes its first 338 characters plus the 12-character "
        /// (TRUNCATED)" suffix, exactly 350 in total.
        /// </summary>
        private static int LINE_LENGTH_LIMIT = 350;
        /// <summary>
        /// addLogLine sends at once when the buffer reaches this count rather than waiting for the
        /// timer.
        /// </summary>
        private static int LINE_BUFFER_LIMIT = 20;

        /// <summary>
        /// Also the lock object for addLogLine and sendLogBuffer; initializeLogging may swap it for
        /// the caller's list, but only during construction.
        /// </summary>
        private List<string> m_logLineBuffer = new List<string>();
        /// <summary>
        /// Time of the last logging enable; DateTime.MinValue means logging is off, because
        /// loggingEnabled never treats it as recent.
        /// </summary>
        private DateTime m_loggingEnabledLast = DateTime.MinValue;

        /// <summary>
        /// Fires every 10000 ms once started; because System.Timers.Timer repeats by default, each
        /// tick tries another flush.
        /// </summary>
        System.Timers.Timer m_logLineTimer = new System.Timers.Timer(10000);

        /// <summary>
        /// Starts with remote logging off and an empty buffer.
        /// </summary>
        internal ControlChannelService(MainController mainController)
        {
            m_mainController = mainController;
            initializeLogging(false, null);
        }

        /// <summary>
        /// Resumes logging with logLines used as the buffer itself, not a copy, and opens a fresh
        /// 60-second window from now.
        /// </summary>
        internal ControlChannelService(MainController mainController, bool logEnabled, List<string> logLines)
        {
            m_mainController = mainController;
            initializeLogging(logEnabled, logLines);
        }

        /// <summary>
        /// Disconnects only if not already disconnected. A failed disconnect is logged and ignored,
        /// and the logging window is closed before the attempt.
        /// </summary>
        public void Stop()
        {
            Log.debug("ControlChannelService::Stop");
            if (null != s_pusher)
            {
                if (s_pusher.State != ConnectionState.Disconnected)
                {
                    try
                    {
                        // reset the logging
                        m_loggingEnabledLast = DateTime.MinValue;
                        s_pusher.Disconnect();
                    }
                    catch (Exception)
                    {
                        Log.debug("ControlChannelService::Stop: unable to disconnect");
                    }
                }
                // Cleared even when Disconnect threw, so a later Start is not blocked by the old
                // connection.
                s_pusher = null;
            }
        }

        /// <summary>
        /// Must be called once before any command can arrive; a second call without Stop in between
        /// throws.
        /// </summary>
        public void Start(API zalneniaApi)
        {
            Log.debug("ControlChannelService::Start");

            if (null != s_pusher)
                throw new Exception("Only one Pusher instance allowed");

            // The authorizer uses the API object to approve the private and presence subscriptions
            // below.
            s_pusher = new Pusher(API.PUSHER_KEY, new PusherOptions { Authorizer = new ZalneniaAuthorizer(zalneniaApi), Encrypted = true });
            s_pusher.Connect();
            Log.debug("Attempting Pusher Connection.  Host: " + s_pusher.Host);
            
            // State changes end up in StateContainer through m_pusher_ConnectionStateChanged, and
            // errors are only logged.
            s_pusher.ConnectionStateChanged += new ConnectionStateChangedEventHandler(m_pusher_ConnectionStateChanged);
            s_pusher.Error += new PusherClient.ErrorEventHandler(m_pusher_Error);

            // Subscription failures are swallowed, so either channel field may remain null if an
            // exception occurs here.
            try
            {
                // The name is keyed by the device GUID, so commands for this device arrive only
                // here; BindAll routes every event to m_channel_Event.
                m_channel = s_pusher.Subscribe("private-DEVICE_" + StateContainer.Instance.DeviceGuid);
                m_channel.Subscribed += new SubscriptionEventHandler(m_channel_Subscribed);
                m_channel.BindAll(m_channel_Event);

                // Keyed by user id; the cast assumes Subscribe returns a PresenceChannel for a
                // "presence-" name.
                m_presenceChannel = (PresenceChannel)s_pusher.Subscribe("presence-DEVICES_" + StateContainer.Instance.UserId.ToString());
                m_presenceChannel.Subscribed += new SubscriptionEventHandler(m_presenceChannel_Subscribed);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Called once the presence subscription completes, when the member list is available.
        /// </summary>
        private void m_presenceChannel_Subscribed(object sender)
        {
            Log.debug("Pusher::Presence: Subscribed " + m_presenceChannel.Members.Count.ToString() + " online");
        }

        /// <summary>
        /// Dispatches on exact event names, and an unrecognised name does nothing beyond the debug
        /// log. Handlers that do real work hand off to background workers, so this returns quickly.
        /// </summary>
        void m_channel_Event(string ev, dynamic data)
        {
            Log.debug("Pusher::Event: " + ev);
            Log.debug("    data: " + data);

            if (ev == "client-HELO")
            {
                handleHelo(ev, data);
            }
            else if (ev == "client-STARTUP")
            {
                handleStartup(ev, data);
            }
            else if (ev == "client-FULL_SYNC")
            {
                handleFullSync(ev, data);
            }
            else if (ev == "client-CALENDAR_SYNC")
            {
                handleCalendarSync(ev, data);
            }
            else if (ev == "client-ADDRESS_BOOK_SYNC")
            {
                handleAddressBookSync(ev, data);
            }
            else if (ev == "client-FETCH_CONFIG")
            {
                handleFetchConfig(ev, data);
            }
            else if (ev == "client-SAVE_CONFIG")
            {
                handleSaveConfig(ev, data);
            }
            else if (ev == "client-FETCH_CALENDAR_INFO")
            {
                handleFetchCalendarInfo(ev, data);
            }
            else if (ev == "client-FETCH_ADDRESS_BOOK_INFO")
            {
                handleFetchAddressBookInfo(ev, data);
            }
            else if (ev == "client-STOP")
            {
                m_mainController.Stop();
            }
            else if (ev == "client-RELOAD")
            {
                m_mainController.Reload();
            }
            else if (ev == "client-ENABLE_LOGGING")
            {
                // Each ENABLE_LOGGING restarts the 60-second window, so the controller must repeat
                // it to keep lines flowing.
                m_loggingEnabledLast = DateTime.Now;
                trigger("client-ENABLE_LOGGING_ACK", new RemoteControlGenericResponse(data));
            }
            else if (ev == "client-KILL_DEVICE")
            {
                handleKill(ev, data);
            }
        }

        /// <summary>
        /// Any exception from sending is caught and logged, so failures never reach the handler
        /// that called it.
        /// </summary>
        protected void trigger(string eventname, dynamic data)
        {
            try
            {
                // we do not want to post logs to logs, that is really annoying and too much information
                // at least in normal circumstances
                if (eventname != "client-LOG_LINES")
                {
                    Log.debug("ControlChannelService::trigger: triggering event: " + eventname);
                }

                m_channel.Trigger(eventname, data);
            }
            catch (Exception e)
            {
                Log.debug("ControlChannelService::trigger: exception: " + e.ToString());
            }
        }

        /// <summary>
        /// The ACK is sent before Kill so the reply can leave before the device shuts down. It
        /// calls m_channel.Trigger directly, so a send exception skips Kill and propagates to the
        /// event dispatcher.
        /// </summary>
        protected void handleKill(string ev, dynamic data)
        {
            m_channel.Trigger("client-KILL_DEVICE_ACK", new RemoteControlGenericResponse(data));
            m_mainController.Kill();
        }

        /// <summary>
        /// Replies with the device GUID and the fixed name "agent" so the controller can identify
        /// this device.
        /// </summary>
        protected void handleHelo(string ev, dynamic data)
        {
            Dictionary<string, string> response = new Dictionary<string, string>();
            response.Add("uuid", StateContainer.Instance.DeviceGuid);
            response.Add("name", "agent");

            trigger("client-HELO_ACK", response);
        }

        /// <summary>
        /// Announces this connection's socket id on the device channel, which handleStartup in any
        /// other connection for the same device receives.
        /// </summary>
        protected void broadcastStartup()
        {
            Log.debug("ControlChannelService::Broadcasting Startup: " + s_pusher.SocketID);
            Dictionary<string, dynamic> response = new Dictionary<string, dynamic>();
            response.Add("socket_id", s_pusher.SocketID);
            m_channel.Trigger("client-STARTUP", response);
        }

        /// <summary>
        /// A STARTUP carrying a different socket id means another connection for this device has
        /// come up, so this one acknowledges and stops; a matching id is ignored. A missing or
        /// non-string socket_id lands in the catch and is only logged.
        /// </summary>
        protected void handleStartup(string ev, dynamic data)
        {
            try
            {
                String fromSocket = (String)data["socket_id"];

                if (fromSocket != s_pusher.SocketID)
                {
                    Log.debug("ControlChannelService::Startup: shutting down due to startup by " + fromSocket);
                    m_channel.Trigger("client-STARTUP_ACK", new RemoteControlGenericResponse(data));
                    m_mainController.Stop();
                }
            }
            catch (Exception)
            {
                Log.debug("ControlChannelService::Startup: unable to handle Takeover command");
            }
        }

        /// <summary>
        /// SyncNow reports only whether the sync started; a true result is still answered with
        /// "full_sync_complete", and false with an "Unable to start" error.
        /// </summary>
        protected void handleFullSync(string ev, dynamic data)
        {
            Utilities.BackgroundWorkerHelper.Run(
                delegate(object sender, DoWorkEventArgs args)
                {
                    try
                    {
                        bool started = m_mainController.SyncNow();
                        if (started)
                        {
                            trigger("client-FULL_SYNC_ACK", new RemoteControlGenericResponse(data) {
                                { "result", "full_sync_complete" }
                            });
                        }
                        else
                        {
                            trigger("client-FULL_SYNC_ACK", new RemoteControlGenericResponse(data) {
                                { "error", true },
                                { "message", "Unable to start" }
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        trigger("client-FULL_SYNC_ACK", generateErrorResponse(e, data));
                    }
                }
            );
        }

        /// <summary>
        /// Replies on two paths: the callback sends the final result when the sync ends, and an
        /// immediate error ACK is sent if it never started. A missing or bad zalnenia_calendar_id
        /// throws and is answered through generateErrorResponse.
        /// </summary>
        protected void handleCalendarSync(string ev, dynamic data)
        {
            Utilities.BackgroundWorkerHelper.Run(
                delegate(object sender, DoWorkEventArgs args)
                {
                    try
                    {
                        int calendarId = (int)data["zalnenia_calendar_id"].Value;

                        bool started = m_mainController.SyncCalendarNow(calendarId, delegate(bool result) {
                            if (result)
                            {
                                trigger("client-CALENDAR_SYNC_ACK", new RemoteControlGenericResponse(data) {
                                    { "result", "sync_finished" }
                                });
                            }
                            else
                            {
                                trigger("client-CALENDAR_SYNC_ACK", new RemoteControlGenericResponse(data) {
                                    { "error", true },
                                    { "message", "Sync finished with error" }
                                });
                            }
                        });

                        if (!started)
                        {
                            trigger("client-CALENDAR_SYNC_ACK", new RemoteControlGenericResponse(data) {
                                { "error", true },
                                { "message", "Unable to start" }
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        trigger("client-CALENDAR_SYNC_ACK", generateErrorResponse(e, data));
                    }
                }
            );
        }

        /// <summary>
        /// Mirrors handleCalendarSync for address books, reading zalnenia_address_book_id and
        /// replying with client-ADDRESS_BOOK_SYNC_ACK.
        /// </summary>
        protected void handleAddressBookSync(string ev, dynamic data)
        {
            Utilities.BackgroundWorkerHelper.Run(
                delegate(object sender, DoWorkEventArgs args)
                {
                    try
                    {
                        int addressBookId = (int)data["zalnenia_address_book_id"].Value;

                        bool started = m_mainController.SyncAddressBookNow(addressBookId, delegate(bool result) {
                            if (result)
                            {
                                trigger("client-ADDRESS_BOOK_SYNC_ACK", new RemoteControlGenericResponse(data) {
                                    { "result", "sync_finished" }
                                });
                            }
                            else
                            {
                                trigger("client-ADDRESS_BOOK_SYNC_ACK", new RemoteControlGenericResponse(data) {
                                    { "error", true },
                                    { "message", "Sync finished with error" }
                                });
                            }
                        });

                        if (!started)
                        {
                            trigger("client-ADDRESS_BOOK_SYNC_ACK", new RemoteControlGenericResponse(data) {
                                { "error", true },
                                { "message", "Unable to start" }
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        trigger("client-ADDRESS_BOOK_SYNC_ACK", generateErrorResponse(e, data));
                    }
                }
            );
        }

        /// <summary>
        /// Splits the object's JSON into 3000-character pieces for sending. Under 3000 characters
        /// it sends one message with chunk 0 and chunk_count 1. A 7000-character payload sends
        /// chunks 0, 1 and 2 (3000, 3000 and 1000 characters), then a last message carrying only
        /// chunk_count 3. A payload of exactly 3000 takes the loop path: one chunk, then
        /// chunk_count 1.
        /// </summary>
        protected void sendLargeBlob(dynamic data, string eventName, dynamic obj)
        {
            string json = Utilities.GetJson(obj);
            const int chunk_size = 3000;
            int pos = 0;
            int chunk_n = 0;

            if (json.Length < chunk_size)
            {
                trigger(eventName, new RemoteControlGenericResponse(data) {
                    { "chunk", chunk_n },
                    { "chunk_count", 1 },
                    { "data", json }
                });
            }
            else
            {
                while (pos < json.Length)
                {
                    // The final piece takes whatever remains instead of reading past the end.
                    string slice = (pos + chunk_size) < json.Length ? json.Substring(pos, chunk_size) : json.Substring(pos);
                    trigger(eventName, new RemoteControlGenericResponse(data) {
                        { "chunk", chunk_n },
                        { "data", slice }
                    });
                    pos += chunk_size;
                    chunk_n += 1;
                }

                trigger(eventName, new RemoteControlGenericResponse(data) {
                    { "chunk_count", chunk_n }
                });
            }            
        }

        /// <summary>
        /// PrepForTransfer runs before StateContainer is serialized, and the finally block calls
        /// UnPrepForTransfer even when serialization or sending fails.
        /// </summary>
        protected void handleFetchConfig(string ev, dynamic data)
        {
            Utilities.BackgroundWorkerHelper.Run(
                delegate(object sender, DoWorkEventArgs args)
                {
                    try
                    {
                        StateContainer.Instance.PrepForTransfer();

                        Dictionary<string, dynamic> config = new Dictionary<string, dynamic>() {
                            { "result", StateContainer.Instance }
                        };
                        sendLargeBlob(data, "client-FETCH_CONFIG_ACK", config); 

                    }
                    catch (Exception e)
                    {
                        trigger("client-FETCH_CONFIG_ACK", generateErrorResponse(e, data));
                    }
                    finally
                    {
                        StateContainer.Instance.UnPrepForTransfer();
                    }
                }
            );
        }

        /// <summary>
        /// The ACK goes out before the config is replaced from the blob key. If the key is missing
        /// or the replacement throws, a second ACK carrying the error follows.
        /// </summary>
        protected void handleSaveConfig(string ev, dynamic data)
        {
            Utilities.BackgroundWorkerHelper.Run(
                delegate(object sender, DoWorkEventArgs args)
                {
                    try
                    {
                        String config_blob_key = (String)data["config_blob_key"];
                        m_channel.Trigger("client-SAVE_CONFIG_ACK", new RemoteControlGenericResponse(data));
                        m_mainController.ReplaceConfigFromBlob(config_blob_key);
                    }
                    catch (Exception e)
                    {
                        trigger("client-SAVE_CONFIG_ACK", generateErrorResponse(e, data));
                    }
                }
            );
        }

        /// <summary>
        /// include_all_folders is true only when the request value compares equal to "true". The
        /// folder list is sent as the raw payload, unlike the other ACKs, which are built from the
        /// request.
        /// </summary>
        protected void handleFetchCalendarInfo(string ev, dynamic data)
        {
            Utilities.BackgroundWorkerHelper.Run(
                delegate(object sender, DoWorkEventArgs args)
                {
                    try
                    {
                        bool include_all_folders = (data["include_all_folders"] == "true");
                        string shared_name = (string)data["shared_name"];
                        List<CalendarInfo> folders = m_mainController.GetCalendarOptions(include_all_folders, shared_name);
                        m_channel.Trigger("client-FETCH_CALENDAR_INFO_ACK", folders);
                    }
                    catch (Exception e)
                    {
                        trigger("client-FETCH_CALENDAR_INFO_ACK", generateErrorResponse(e, data));
                    }
                }
            );
        }

        /// <summary>
        /// Same flow as handleFetchCalendarInfo, using address-book folders and
        /// client-FETCH_ADDRESS_BOOK_INFO_ACK.
        /// </summary>
        protected void handleFetchAddressBookInfo(string ev, dynamic data)
        {
            Utilities.BackgroundWorkerHelper.Run(
                delegate(object sender, DoWorkEventArgs args)
                {
                    try
                    {
                        bool include_all_folders = (data["include_all_folders"] == "true");
                        string shared_name = (string)data["shared_name"];
                        List<AddressBookInfo> folders = m_mainController.GetAddressBookOptions(include_all_folders, shared_name);
                        m_channel.Trigger("client-FETCH_ADDRESS_BOOK_INFO_ACK", folders);
                    }
                    catch (Exception e)
                    {
                        trigger("client-FETCH_ADDRESS_BOOK_INFO_ACK", generateErrorResponse(e, data));
                    }
                }
            );
        }

        /// <summary>
        /// The message is the full exception text, stack trace included. request_id is copied when
        /// the request has one; otherwise the lookup failure is ignored and the field is left out.
        /// </summary>
        protected Dictionary<string, dynamic> generateErrorResponse(Exception e, dynamic request)
        {
            Log.debug("ControlChannelService::generateErrorResponse: " + e.ToString());

            Dictionary<string, dynamic> response = new Dictionary<string, dynamic>();
            response.Add("error", true);
            response.Add("message", e.ToString());

            try
            {
                response.Add("request_id", request["request_id"]);
            }
            catch { }

            return response;
        }

        /// <summary>
        /// Subscribing to the device channel is what triggers the startup broadcast that displaces
        /// any other connection for this device.
        /// </summary>
        void m_channel_Subscribed(object sender)
        {
            Log.debug("Pusher::Subscribed:");
            broadcastStartup();
        }

        void m_pusher_Error(object sender, PusherException error)
        {
            Log.debug("Pusher::Error: " + error.Message);
        }

        /// <summary>
        /// Publishes the state name so other code can read the channel status from StateContainer.
        /// </summary>
        void m_pusher_ConnectionStateChanged(object sender, ConnectionState state)
        {
            Log.debug("Pusher::ConnectionStateChanged: " + state.ToString());
            StateContainer.Instance.RemoteControlChannelState = state.ToString();
        }

        /// <summary>
        /// Attaches another Elapsed handler on every call; each constructor calls this once.
        /// </summary>
        protected void initializeLogging(bool on, List<string> entries)
        {
            if (on)
            {
                m_loggingEnabledLast = DateTime.Now;
                m_logLineBuffer = entries;
            }
            else
            {
                m_loggingEnabledLast = DateTime.MinValue;
                m_logLineBuffer = new List<string>();
            }

            m_logLineTimer.Elapsed += new System.Timers.ElapsedEventHandler(m_logLineTimer_Elapsed);
        }

        /// <summary>
        /// True only within 60 seconds of the last enable: enabled at t=0, it is true at t=59 and
        /// false at t=61. DateTime.MinValue is never recent, so it always gives false.
        /// </summary>
        public bool loggingEnabled()
        {
            DateTime now = DateTime.Now;
            TimeSpan secondsBack = TimeSpan.FromSeconds(60);
            DateTime loggingNow = now.Subtract(secondsBack);

            return m_loggingEnabledLast > loggingNow;
        }

        /// <summary>
        /// Returns the live buffer, not a copy, so pending lines can be passed to the two-argument
        /// constructor.
        /// </summary>
        public List<string> logLinesLeft()
        {
            return m_logLineBuffer;
        }

        /// <summary>
        /// Runs on a thread-pool thread, which is why sendLogBuffer takes the buffer lock.
        /// </summary>
        void m_logLineTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // this is for a timer event to just flush out the logs
            // no log lines will be added here
            sendLogBuffer();
        }

        /// <summary>
        /// Lines are dropped entirely while logging is off; otherwise each one is truncated, then
        /// buffered under the lock.
        /// </summary>
        public void addLogLine(string line)
        {
            if (loggingEnabled())
            {
                lock (m_logLineBuffer)
                {
                    // we don't want to keep 1000s of long lines sitting in memory,
                    // so every line is truncated to 350 characters
                    if (line.Length > LINE_LENGTH_LIMIT)
                    {
                        line = line.Substring(0, LINE_LENGTH_LIMIT - 12) + " (TRUNCATED)";
                    }

                    m_logLineBuffer.Add(line);

                    // 20 lines is enough to send over, more than that concats and creates risk of loss
                    if (m_logLineBuffer.Count >= LINE_BUFFER_LIMIT)
                    {
                        // this clears the list when it sends out, so it doesn't keep accumulating
                        sendLogBuffer();
                    }
                    else if (!m_logLineTimer.Enabled)
                    {
                        // the rest of these may have some lines still left, send them after some time
                        m_logLineTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Sends every buffered line as one client-LOG_LINES event, then empties the buffer. If the
        /// window has expired, lines stay buffered until logging is enabled again. trigger swallows
        /// send errors, so the buffer is cleared even when sending failed.
        /// </summary>
        public void sendLogBuffer()
        {
            if (loggingEnabled())
            {
                lock (m_logLineBuffer)
                {
                    if (m_logLineBuffer.Count > 0)
                    {
                        Dictionary<string, dynamic> request = new Dictionary<string, dynamic>();
                        request.Add("lines", m_logLineBuffer);
                        trigger("client-LOG_LINES", request);
                        m_logLineBuffer.Clear();
                    }
                }
            }
        }
    }
}
