/*
 * Runs an Outlook add-in that logs in to a remote API, registers this device, builds calendar and
 * address book models from Outlook folders merged with the server's records, and syncs them in the
 * background. Startup waits until the hidden form's Loaded handler captures the UI synchronization
 * context and calls Start. Start logs in on a worker thread; onLoginConfirmed then registers the
 * device, starts the control channel, loads the models and starts a one-minute timer that posts
 * auto-sync checks back to the UI thread. Ribbon and menu clicks share one handler that leads to
 * login, logout, sync, settings and about. Persistent state (credentials, per-folder storage, sync
 * timestamps) lives in the StateContainer singleton, while m_syncing and m_isAuthenticating drive
 * which buttons updateUI enables or hides. Reload and config replacement run Stop and then Start,
 * and Kill and logout stop, clear the stored state and log out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NetOffice.OutlookApi;
using Zalnenia.Views;
using Zalnenia.Models;
using System.ComponentModel;
using System.Threading;
using Zalnenia.Exceptions;
using NetOffice.OutlookApi.Enums;
using Zalnenia.Services;
using System.Collections;
using static Zalnenia.Utilities;

namespace Zalnenia.Controllers
{
    /// <summary>
    /// Owns the single API client shared by every model, plus the lists of calendar and address
    /// book models that sync works through. Most work starts from UI events or from the timer
    /// posted through m_uiContext, so the fields below are read and written mainly on the UI
    /// thread. Start and SyncNow also touch them from background workers.
    /// </summary>
    class MainController
    {

        Addin m_addin = null;
        API m_zalneniaApi = null;
        Ribbon m_ribbon = null;
        /// <summary>
        /// Chooses the load path. When true, Load builds models only for entries the server marks
        /// enabled, and showSettings adds models for the remaining local folders on demand. When
        /// false, Load gives every local folder a model.
        /// </summary>
        protected static bool FastLoadEnabled = false;
        Menu m_menu = null;
        /// <summary>
        /// Stays null until a load path or reset assigns it, and SyncNow does nothing while it is
        /// null. m_addressBooks below is first assigned by a load path, not by the constructor.
        /// </summary>
        List<Calendar> m_calendars = null;
        List<AddressBook> m_addressBooks = null;
        /// <summary>
        /// Blocks a second sync while one is running. SyncNow sets it before the worker starts and
        /// clears it in the worker's completion handler, and updateRibbon/updateMenu disable the
        /// sync and settings buttons while it is true.
        /// </summary>
        bool m_syncing = false;
        /// <summary>
        /// True only while Start's background login is in progress, so the login button stays
        /// hidden and cannot launch a second login during that window.
        /// </summary>
        bool m_isAuthenticating = false;
        Hidden m_hiddenForm = null;
        /// <summary>
        /// Set when Start's login fails for a reason other than bad credentials. startLogin then
        /// retries Start with the saved credentials instead of wiping them and showing an empty
        /// login form.
        /// </summary>
        bool m_initialLoginFailedNotBecauseOfUsernameOrPassword = false;
        /// <summary>
        /// Captured in the hidden form's Loaded handler. The thread-pool timer callback posts
        /// DoAutoSync through it, so syncs that the timer starts run their setup on the UI thread.
        /// </summary>
        SynchronizationContext m_uiContext = null;
        /// <summary>
        /// Holds "INITIAL", "STARTING", "RUNNING" or "STOPPED". Reload and ReplaceConfigFromBlob
        /// restart only when the value has left "INITIAL", meaning Start has run at least once.
        /// </summary>
        string m_state = "INITIAL";
        ControlChannelService m_controlChannel = null;
        /// <summary>
        /// Makes instantiateMissingModelsForSettings do its folder scan only once per start cycle.
        /// Stop clears it so the next settings dialog after a restart scans again.
        /// </summary>
        protected bool m_modelsInstantiatedForSettings = false;
        protected System.Threading.Timer m_syncTimer = null;
        /// <summary>
        /// Together with m_previousLogs, this carries the control channel's logging flag and
        /// pending log lines across Stop and Start. The next onLoginConfirmed hands them to the new
        /// channel so remote logging continues after a reload.
        /// </summary>
        bool m_loggingWasEnabled = false;
        List<string> m_previousLogs = null;
        /// <summary>
        /// Used only when StateContainer has no AutoSyncEveryMinutes value, which happens when the
        /// server never sent an interval.
        /// </summary>
        private int DEFAULT_AUTO_SYNC_EVERY_MINUTES = 60;

        /// <summary>
        /// Records the Outlook profile name, which Register later appends to the device name, and
        /// creates the API client pointed at the stored URL. Construction does not log in. The
        /// invisibly shown hidden form's Loaded handler captures the UI context and then calls
        /// Start.
        /// </summary>
        public MainController(Addin addin, Ribbon ribbon, Menu menu)
        {            
            StateContainer.SetProfileName(addin.OutlookApplication.Session.CurrentProfileName);
            StateContainer.Instance.AssignDeviceInfoIfNeeded();
            Log.debug("MainController::MainController()");

            m_addin = addin;
            m_menu = menu;
            m_ribbon = ribbon;
            m_calendars = new List<Calendar>();

            m_syncing = false;
            m_zalneniaApi = new API();
            m_zalneniaApi.Url = StateContainer.Instance.ApiUrl;
            // Log sends through this same client, so log traffic uses whatever URL and login the
            // controller sets on it later.
            Log.Api = m_zalneniaApi;

            // The ribbon and the menu share one handler, so both must raise the same button id
            // strings that OnRibbonOrMenuButtonClicked compares.
            m_ribbon.OnButtonClicked += OnRibbonOrMenuButtonClicked;
            m_menu.OnButtonClicked += OnRibbonOrMenuButtonClicked;

            // The form is shown with Visible false only so that its Loaded event fires on the UI
            // thread; that handler is where startup continues.
            m_hiddenForm = new Zalnenia.Views.Hidden();
            m_hiddenForm.Loaded += new EventHandler(m_hiddenForm_Loaded);
            m_hiddenForm.Visible = false;
            m_hiddenForm.Show();
                        
        }

        /// <summary>
        /// Fails hard if no synchronization context exists, because the timer callbacks in
        /// startSyncTimer post to m_uiContext and would otherwise have nowhere to run. Start is
        /// called only after the context is stored.
        /// </summary>
        void m_hiddenForm_Loaded(object sender, EventArgs e)
        {            
            Log.debug("MainController::HiddenForm Loaded: Determining UI Context");            
            m_uiContext = SynchronizationContext.Current;
            if (m_uiContext == null)
            {
                throw new System.Exception("Unable to find current ui context");
            }            
            this.Start();
        }

        /// <summary>
        /// Drops every model and clears the sync flag, then refreshes the buttons. With m_calendars
        /// null, SyncNow refuses to start until a later login loads the models again.
        /// </summary>
        protected void reset()
        {
            m_calendars = null;
            m_addressBooks = null;
            m_syncing = false;

            updateUI();
        }

        /// <summary>
        /// Maps button ids to actions; an unknown id does nothing. For "settingsButton", the
        /// callback runs after the dialog closes and pushes each model's enabled flag and external
        /// id to the server on a worker thread. Its completion handler is empty, so the UI is not
        /// refreshed afterwards.
        /// </summary>
        void OnRibbonOrMenuButtonClicked(object sender, Zalnenia.Utilities.EventArgs<string> e)
        {
           
            if (e.Parameter == "loginButton")
            {
                this.startLogin();
            }
            else if (e.Parameter == "logoutButton")
            {
                this.logoutNow();
            }
            else if (e.Parameter == "syncButton")
            {
                this.SyncNow();
            }
            else if (e.Parameter == "settingsButton")
            {
                this.showSettings(()=> {
                    Utilities.BackgroundWorkerHelper.Run((s, e2) => {
                        this.updateCalendarsOnServer();
                        this.updateAddressBooksOnServer();

                    }, (s, e3)=> { }); 
                });
            }
            else if (e.Parameter == "aboutButton")
            {
                this.showAbout();
            }
        }

        /// <summary>
        /// Derives button state from the login and sync flags. Example: logged out and not
        /// authenticating gives a visible login button, a hidden logout button, and disabled sync
        /// and settings. Logged in while syncing gives a visible logout button and disabled sync
        /// and settings. Invalidate makes the ribbon re-query these values.
        /// </summary>
        protected void updateRibbon()
        {
            Log.debug("MainController::updateRibbon:");
            if (m_ribbon != null)
            {
                m_ribbon.LoginButtonVisible = !m_zalneniaApi.IsAuthenticated() && !m_isAuthenticating;
                m_ribbon.LogoutButtonVisible = m_zalneniaApi.IsAuthenticated();
                m_ribbon.SyncButtonEnabled = m_zalneniaApi.IsAuthenticated() && !m_syncing;
                m_ribbon.SettingsButtonEnabled = m_zalneniaApi.IsAuthenticated() && !m_syncing;
                m_ribbon.Invalidate();
            }
        }

        /// <summary>
        /// Applies the same rules as updateRibbon, but the menu also hides the sync button entirely
        /// while logged out instead of only disabling it.
        /// </summary>
        protected void updateMenu()
        {
            Log.debug("MainController::updateMenu:");
            if (m_menu != null)
            {
                m_menu.LoginButtonVisible = !m_zalneniaApi.IsAuthenticated() && !m_isAuthenticating;
                m_menu.LogoutButtonVisible = m_zalneniaApi.IsAuthenticated();
                m_menu.SyncButtonVisible = m_zalneniaApi.IsAuthenticated();
                m_menu.SyncButtonEnabled = m_zalneniaApi.IsAuthenticated() && !m_syncing;
                m_menu.SettingsButtonEnabled = m_zalneniaApi.IsAuthenticated() && !m_syncing;
                m_menu.Invalidate();
            }
        }

        protected void updateUI()
        {
            Log.debug("MainController::updateUI:");
            this.updateRibbon();
            this.updateMenu();
        }

        /// <summary>
        /// Order matters. Register returns the server's calendars, address books and interval,
        /// which Load needs. The control channel is created with the logging state saved by the
        /// last Stop, and its Start runs on its own worker so it does not block here. The sync
        /// timer starts only after the models exist. From Start this whole method runs on Start's
        /// background thread, while askUserToEnterPasswordAgain and startLogin call it on the UI
        /// thread.
        /// </summary>
        protected void onLoginConfirmed()
        {
            // here we register the device
            API.RegisterResponse me = this.Register();

            m_controlChannel = new ControlChannelService(this, m_loggingWasEnabled, m_previousLogs);
            
            Log.RegisterRemoteControlChannel(m_controlChannel);

            Utilities.BackgroundWorkerHelper.Run((s, e) =>
            {
               // Passing null as the completion handler means nothing runs when the control
               // channel's Start returns.
               this.m_controlChannel.Start(this.m_zalneniaApi);
            }, null);

            this.Load(me);

            this.startSyncTimer();

            this.setState("RUNNING");
        }

        /// <summary>
        /// First-run path. It builds models for every local folder, pushes each one's details to
        /// the server or provisions it, then sets V1_1_Ready and saves so later Load calls take the
        /// other branches. Any exception is logged and swallowed with the flag still false, so the
        /// next Load tries the whole upgrade again.
        /// </summary>
        protected void initialize_and_upgrade_to_1_1(IEnumerable<API.ServerCalendar> ServerCalendars, IEnumerable<API.ServerAddressBook> ServerAddressBooks)
        {
            try
            {
                this.instantiateAllCalendarModels(ServerCalendars);
                this.instantiateAllAddressBookModels(ServerAddressBooks);

                this.updateCalendarsOnServer();
                this.updateAddressBooksOnServer();

                StateContainer.Instance.V1_1_Ready = true;
                StateContainer.Instance.Save();

            }
            catch (System.Exception)
            {
                Log.debug("MainController:: Unable to upgrade to v1_1");                
            }
        }

        /// <summary>
        /// Builds the name the server shows for this device. Example: device name "Laptop" with
        /// profile "Work" becomes "Laptop - Work"; an empty profile name leaves "Laptop". The
        /// stored device GUID, "Outlook" and API.Version go with it, and the response carries the
        /// server-side configuration.
        /// </summary>
        internal API.RegisterResponse Register()
        {
            Log.debug("MainController::Register");
            string device_name = StateContainer.Instance.DeviceName;
            if (string.IsNullOrEmpty(StateContainer.GetProfileName()) == false)
            {
                device_name = device_name + " - " + StateContainer.GetProfileName();
            }
            API.RegisterResponse response = this.m_zalneniaApi.RegisterDevice(device_name, StateContainer.Instance.DeviceGuid, "Outlook", API.Version);
            return response;
        }

        /// <summary>
        /// Persists the server's sync interval only when one was sent, so a missing value keeps the
        /// previously stored interval. It then takes one of three paths: the one-time upgrade, the
        /// fast path with server-enabled models only, or the full scan of every local folder merged
        /// with server data.
        /// </summary>
        internal void Load(API.RegisterResponse me)
        {
            if (me.AutoSyncEveryMinutes != null)
            {
                Log.debug("Setting AutoSyncEveryMinutes to " + me.AutoSyncEveryMinutes.Value);
                StateContainer.Instance.AutoSyncEveryMinutes = me.AutoSyncEveryMinutes.Value;
                StateContainer.Instance.Save();
            }

            if (StateContainer.Instance.V1_1_Ready == false)
            {
                this.initialize_and_upgrade_to_1_1(me.Calendars, me.AddressBooks);
            }
            else if (FastLoadEnabled)
            {
                this.instantiateEnabledCalendarModels(me.Calendars);
                this.instantiateEnabledAddressBookModels(me.AddressBooks);
                StateContainer.Instance.Save();
            }
            else
            {
                this.instantiateAllCalendarModels(me.Calendars);
                this.instantiateAllAddressBookModels(me.AddressBooks);
            }
        }

        private void setState(string state)
        {
            Log.debug("MainController::setState:  " + state);
            m_state = state;
        }

        /// <summary>
        /// Restarts only after the first Start. Before that, there are no models, timer or channel
        /// to tear down, and startup will run on its own.
        /// </summary>
        public void Reload()
        {
            if (m_state != "INITIAL")
            {
                this.Stop();
                this.Start();
            }
        }

        /// <summary>
        /// Downloads a stored configuration and swaps it into StateContainer. If the swap fails,
        /// Kill stops everything, wipes state and logs out. On success a running controller
        /// restarts so the models and login pick up the new configuration.
        /// </summary>
        public void ReplaceConfigFromBlob(string blobKey)
        {
            Log.debug("MainController::ReplaceConfig:");

            string contents = m_zalneniaApi.FetchBlob(blobKey);
            if (StateContainer.Replace(contents) == false)
            {
                Log.debug("MainController::ReplaceConfig: FAILED");
                this.Kill();    
                return;
            }
            if (m_state != "INITIAL")
            {
                this.Stop();
                this.Start();
            }
        }
      
        /// <summary>
        /// The timer stops first so no auto-sync is posted while the models shut down. The control
        /// channel's logging flag and leftover lines are read before its Stop, so the next
        /// onLoginConfirmed can pass them on. The model lists and the channel reference are kept,
        /// and m_state becomes "STOPPED".
        /// </summary>
        internal void Stop()
        {
            Log.debug("MainController::Stop");  

            this.stopSyncTimer();

            if (m_calendars != null)
            {
                foreach (Calendar cal in m_calendars)
                {
                    cal.Stop();
                }
            }

            if (m_addressBooks != null)
            {
                foreach (AddressBook ab in m_addressBooks)
                {
                    ab.Stop();
                }
            }

            m_modelsInstantiatedForSettings = false;

            if (m_controlChannel != null)
            {  
                m_loggingWasEnabled = m_controlChannel.loggingEnabled();
                m_previousLogs = m_controlChannel.logLinesLeft();
                m_controlChannel.Stop();
                Log.UnregisterRemoteControlChannel(m_controlChannel);
            }

            setState("STOPPED");
        }

        /// <summary>
        /// Does the same teardown as logoutNow, without the confirmation prompt. The stored
        /// credentials and settings are wiped and saved before the API logout, and reset then
        /// clears the in-memory models and refreshes the UI.
        /// </summary>
        internal void Kill()
        {
            Log.debug("MainController::Kill"); 
            this.Stop();
            StateContainer.Instance.Reset();
            StateContainer.Instance.Save();
            m_zalneniaApi.Logout();
            this.reset();
        }

        /// <summary>
        /// Runs once credentials are stored: it logs in on a worker, then finishes on the
        /// completion handler. Without credentials it only refreshes the buttons, and m_state stays
        /// "STARTING" until a later login.
        /// </summary>
        internal void Start()
        {
            Log.debug("MainController::Start");

            // Both locals are filled through Login's out parameters inside the worker and read
            // later by the completion handler, so the two closures share them.
            bool invalidUsernameOrPassword = false;
            string apiUrl = null;
            setState("STARTING");
            m_initialLoginFailedNotBecauseOfUsernameOrPassword = false;
            
            if (StateContainer.Instance.HasCredentials())            
            {
                m_isAuthenticating = true;
                this.updateUI();
                // e.Result receives Login's boolean. When the client reports it is authenticated,
                // any new API URL from the server is saved before onLoginConfirmed, so
                // registration and later calls use the new address. ClientUpdateNeeded is logged
                // and swallowed here. Any other exception escapes to the completion handler as
                // e.Error.
                BackgroundWorkerHelper.Run((s, e) =>
                {
                   
                    try
                    {
                        Log.debug("MainController::start: calling login");
                        e.Result =
                            m_zalneniaApi.Login(StateContainer.Instance.Username, StateContainer.Instance.ApiKey, out invalidUsernameOrPassword, out apiUrl);

                        if (m_zalneniaApi.IsAuthenticated())
                        {
                            if (apiUrl != StateContainer.Instance.ApiUrl)
                            {
                                Log.debug("MainController::start: Noticed api url change.  Updating state container. " + apiUrl);
                                StateContainer.Instance.ApiUrl = m_zalneniaApi.Url = apiUrl;
                                StateContainer.Instance.Save();
                            }
                            this.onLoginConfirmed();
                        }
                    }
                    catch (ClientUpdateNeeded ex)
                    {
                        Log.debug("MainController::start:  ClientUpdateNeeded: " + ex.Url);
                    }
                    
                }, (s,e) =>
                {
                    // Runs after the worker finishes. It checks for a client update first; a
                    // required update ends the handler before any login handling. A failed login
                    // due to bad credentials reopens the login dialog. Any other failure sets the
                    // retry flag so the next login click runs Start again with the saved
                    // credentials.
                    try
                    {
                        m_isAuthenticating = false;

                        Log.debug("MainController::start: checking update url");
                        if (m_zalneniaApi.UpdateAvailableUrl != null)
                        {
                            this.promptToDownloadUpdate();
                            if (m_zalneniaApi.UpdateRequired)
                            {                                
                                return;
                            }
                        }

                        Log.debug("MainController::start: checking result of login");
                        // The Error check comes first so the cast is skipped when the worker
                        // threw. A false result means Login itself rejected the attempt.
                        if (e.Error != null || (bool)e.Result != true)
                        {
                            Log.debug("MainController: Initial login failed");

                            if (invalidUsernameOrPassword)
                            {
                                Log.debug("MainController: Initial login failed because invalidUsernameOrPassword ");
                                this.askUserToEnterPasswordAgain();
                            }
                            else {
                                m_initialLoginFailedNotBecauseOfUsernameOrPassword = true;
                            }
                            this.updateUI();
                            return;
                        }



                        Log.debug("MainController::start: calling updateUI");
                        this.updateUI();

                        // automatically syncronize on start
                        if (StateContainer.Instance.AutoSync)
                        {
                            Log.debug("MainController::start: calling syncNow");
                            // Passing false means the AutoSync setting and the stored interval
                            // still gate the sync, so a restart soon after the last auto-sync does
                            // not sync again.
                            DoAutoSync(false);
                            this.updateUI();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Log.debug("MainController::start: Exception caught:");
                        Log.debug(Utilities.GetExceptionDetails(ex));                        
                    }
                });
            }
            else
            {
                this.updateUI();
            }

        }

        protected void showAbout()
        {
            Log.debug("MainController::showAbout");
            Zalnenia.Views.About aboutForm = new Zalnenia.Views.About(m_zalneniaApi);
            aboutForm.ShowDialog();
        }

        /// <summary>
        /// Removes stored calendar entries whose folder path no longer has a model. Example: stored
        /// entries for paths A and B with only a model for A remove B. The keys are collected first
        /// because removing entries from a Dictionary while enumerating it throws.
        /// </summary>
        protected void lookForRemovedCalendars()
        {
            // let's look to see if user deleted calendar and dont' want to sync any more
            List<string> deleteFromStateContainer = new List<string>();
            HashSet<string> modelFolderPaths = new HashSet<string>();
            foreach (Calendar model in m_calendars)
            {
                modelFolderPaths.Add(model.Storage.MAPIFolderPath);
            }
            foreach (KeyValuePair<string, CalendarStateContainer> kvp in StateContainer.Instance.Calendars)
            {
                if (false == modelFolderPaths.Contains(kvp.Value.MAPIFolderPath))
                {
                    deleteFromStateContainer.Add(kvp.Key);
                }
            }
            foreach (string key in deleteFromStateContainer)
            {
                StateContainer.Instance.Calendars.Remove(key);
            }
        }

        protected delegate void ShowSettingsCallback();

        /// <summary>
        /// Fetches the server's calendar and address book lists on a worker, then opens the modal
        /// settings dialog in the completion handler with those lists and the current models.
        /// AutoSync is copied into the dialog and read back afterwards, stale calendar entries are
        /// pruned, and the state is saved. The callback runs even when the dialog code throws,
        /// because the catch ends before it.
        /// </summary>
        protected void showSettings(ShowSettingsCallback callback = null)
        {
            Log.debug("MainController::showSettings");

            // On the fast load path only enabled models exist, so the other local folders get
            // models here before the dialog lists them.
            if (FastLoadEnabled)
            {
                this.instantiateMissingModelsForSettings();
            }

            // Both counts assume the model lists are non-null, which holds only after a load path
            // has run.
            Log.debug("MainController::showSettings: Creating Settings form with " + m_calendars.Count + " calendars");
            Log.debug("MainController::showSettings: Creating Settings form with " + m_addressBooks.Count + " addressBooks");

            List<API.CalendarItem> calendarsOnServer = null;
            List<API.AddressBookItem> addressBooksOnServer = null;

            Utilities.BackgroundWorkerHelper.Run((s, e) =>
            {
                Log.debug("MainController::showSettings: Fetching calendarsOnServer");
                calendarsOnServer = this.m_zalneniaApi.FetchOutlookCalendars();
                addressBooksOnServer = this.m_zalneniaApi.FetchOutlookAddressBooks();
            }, (s, e) =>
            {
                try
                {
                    Log.debug("MainController::showSettings: Fetching calendarsOnServers returned");
                    Zalnenia.Views.Settings settingsForm = new Zalnenia.Views.Settings(this, m_calendars, m_addressBooks, calendarsOnServer, addressBooksOnServer);
                    Log.debug("MainController::showSettings: Settings form created");
                    settingsForm.AutoSync = StateContainer.Instance.AutoSync;
                    Log.debug("MainController::showSettings: Calling ShowDialog");
                    settingsForm.ShowDialog();
                    lookForRemovedCalendars();
                    Log.debug("MainController::showSettings: ShowDialog returned");
                    StateContainer.Instance.AutoSync = settingsForm.AutoSync;
                    Log.debug("MainController::showSettings: Calling StateContainer.Instance.Save");
                    StateContainer.Instance.Save();
                }
                catch (System.Exception ex)
                {
                    Log.debug("MainController::showSettings: Exception Caught: ");
                    Log.debug(Utilities.GetExceptionDetails(ex));
                }

                if (callback != null) callback();
            });            
      
        }

        /// <summary>
        /// Runs only if the user confirms with Yes. It stops the timer, models and control channel,
        /// wipes and saves stored state, ends the API session, and then clears the in-memory
        /// models.
        /// </summary>
        protected void logoutNow()
        {
            if(System.Windows.Forms.MessageBox.Show("Are you sure you want to logout of Zalnenia?", "Zalnenia Logout", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes)
            {        
                this.Stop();
                StateContainer.Instance.Reset();
                StateContainer.Instance.Save();
                m_zalneniaApi.Logout();
                this.reset();
            }
        }

        /// <summary>
        /// Chooses between an optional and a mandatory prompt using UpdateRequired. When the user
        /// presses OK, only an absolute http or https URL is opened with the shell; any other value
        /// is only logged, so nothing else gets launched.
        /// </summary>
        protected void promptToDownloadUpdate()
        {
            string url = m_zalneniaApi.UpdateAvailableUrl;
            string message = !m_zalneniaApi.UpdateRequired ? "An update is available for your Zalnenia Outlook Connector Add-in.  Download the update now?" : "Sorry, you must update your Zalnenia Outlook Connector at this time if you want to continue syncing with your Zalnenia account.  Press Ok to open a browser and download, or Cancel to wait until later";

            if (System.Windows.Forms.DialogResult.OK == System.Windows.Forms.MessageBox.Show(message, "Zalnenia Outlook Connector update", System.Windows.Forms.MessageBoxButtons.OKCancel))
            {
                Uri updateUri;
                if (Uri.TryCreate(url, UriKind.Absolute, out updateUri)
                    && (updateUri.Scheme == Uri.UriSchemeHttps || updateUri.Scheme == Uri.UriSchemeHttp))
                {
                    System.Diagnostics.Process.Start(updateUri.AbsoluteUri);
                }
                else
                {
                    Log.debug("MainController::promptToDownloadUpdate: update url is not an http(s) address: " + url);
                }
            }
        }

        /// <summary>
        /// Reopens login with the stored username prefilled. On success the new credentials and URL
        /// are saved, the state is marked "AUTHENTICATED", and onLoginConfirmed loads everything.
        /// On cancel or failure the stored state is reset. Either way the buttons are refreshed.
        /// </summary>
        protected void askUserToEnterPasswordAgain()
        {
            LoginForm loginForm = new LoginForm(m_zalneniaApi, StateContainer.Instance.Username);
            loginForm.ShowDialog();
            if (loginForm.Result == true)
            {
                StateContainer.Instance.Username = loginForm.Username;
                StateContainer.Instance.UserId = loginForm.UserId;
                StateContainer.Instance.ApiKey = loginForm.ApiKey;
                StateContainer.Instance.ApiUrl = m_zalneniaApi.Url = loginForm.ApiUrl;
                StateContainer.Instance.State = "AUTHENTICATED";

                StateContainer.Instance.Save();
                this.onLoginConfirmed();
            }
            else
            {
                StateContainer.Instance.Reset();
            }
            updateUI();
        }

        /// <summary>
        /// When the earlier automatic login failed for a non-credential reason and credentials
        /// remain, it retries Start instead of showing the form. Otherwise it resets the stored
        /// state and shows an empty login form. A required update ends it after the prompt. A
        /// successful login saves the credentials, starts the controller, and opens settings.
        /// </summary>
        protected void startLogin()
        {
            Log.debug("MainController::StartLogin");

            if (m_initialLoginFailedNotBecauseOfUsernameOrPassword)
            {
                if (StateContainer.Instance.HasCredentials())
                {                    
                    this.Start();
                    return;
                }
            }

            StateContainer.Instance.Reset();
            // The client URL is taken from the container after Reset, so any URL left from a
            // previous account is replaced before the login form uses the client.
            m_zalneniaApi.Url = StateContainer.Instance.ApiUrl;       
            LoginForm loginForm = new LoginForm(m_zalneniaApi, null);
            loginForm.ShowDialog();

            if (m_zalneniaApi.UpdateAvailableUrl != null)
            {
                this.promptToDownloadUpdate();
                if (m_zalneniaApi.UpdateRequired)
                {
                    return;
                }
            }


            if (loginForm.Result == true)
            {
                StateContainer.Instance.Username = loginForm.Username;
                StateContainer.Instance.UserId = loginForm.UserId;
                StateContainer.Instance.ApiKey = loginForm.ApiKey;
                StateContainer.Instance.ApiUrl = m_zalneniaApi.Url = loginForm.ApiUrl;
                StateContainer.Instance.State = "AUTHENTICATED";                                

                StateContainer.Instance.Save();

                this.onLoginConfirmed();

                // automatically show settings
                this.showSettings(() => {
                    Utilities.BackgroundWorkerHelper.Run((s, e) => {
                        this.updateCalendarsOnServer();
                        this.updateAddressBooksOnServer();
                    }, (s, e) =>
                    {
                        this.updateUI();
                        if (StateContainer.Instance.AutoSync)
                        { 
                            this.DoAutoSync(false); 
                        }
                    });
                });
            }
            else
            {                
                StateContainer.Instance.Reset();                
            }
        }

        /// <summary>
        /// For each address book: an id already known on the server gets its enabled flag and
        /// external id updated. An enabled book with no id is provisioned. A disabled book with no
        /// id is skipped. A single save at the end persists any ids that provisioning recorded.
        /// </summary>
        protected void updateAddressBooksOnServer()
        {
            Log.debug("MainController::UpdateAddressBooksOnServer");

            foreach (AddressBook ab in m_addressBooks)
            {
                if (ab.Storage.ZalneniaAddressBookId != null)
                {
                    m_zalneniaApi.UpdateAddressBookDetails(
                        ab.Storage.ZalneniaAddressBookId.Value, 
                        StateContainer.Instance.DeviceGuid, 
                        ab.Storage.SyncEnabled,
                        ab.GetExternalId()
                    );
                }
                else
                {
                    if (ab.Storage.SyncEnabled)
                    {
                        ab.EnsureProvisionedOnServer();
                    }
                }
            }

            StateContainer.Instance.Save();
             
        }

        /// <summary>
        /// Follows the same three-way rule as the address book version: update details when a
        /// server id exists, provision when enabled without an id, otherwise skip. StateContainer
        /// is saved after the loop.
        /// </summary>
        protected void updateCalendarsOnServer()
        {
            Log.debug("MainController::updateCalendarsOnServer");

            foreach (Calendar cal in m_calendars)
            {
                if (cal.Storage.ZalneniaCalendarId != null)
                {
                    m_zalneniaApi.UpdateCalendarDetails(
                        cal.Storage.ZalneniaCalendarId.Value,
                        StateContainer.Instance.DeviceGuid,
                        cal.Storage.SyncEnabled,
                        cal.GetExternalId()
                    );
                }
                else
                {
                    if (cal.Storage.SyncEnabled)
                    {
                        cal.EnsureProvisionedOnServer();
                    }
                }
            }

            StateContainer.Instance.Save();
        }

        /// <summary>
        /// Resolves another user's default calendar through a recipient built from the given
        /// username or address, using Outlook's shared-folder lookup on the MAPI namespace.
        /// </summary>
        public NetOffice.OutlookApi.MAPIFolder getSharedFolder(string usernameOrEmail)
        {
            var nameSpace = m_addin.OutlookApplication.GetNamespace("mapi");
            var recip = nameSpace.CreateRecipient(usernameOrEmail);
            var folder = nameSpace.GetSharedDefaultFolder(recip, NetOffice.OutlookApi.Enums.OlDefaultFolders.olFolderCalendar);

            return folder;
        }

        public NetOffice.OutlookApi.MAPIFolder getSharedAddressBookFolder(string usernameOrEmail)
        {
            var nameSpace = m_addin.OutlookApplication.GetNamespace("mapi");
            var recip = nameSpace.CreateRecipient(usernameOrEmail);
            var folder = nameSpace.GetSharedDefaultFolder(recip, NetOffice.OutlookApi.Enums.OlDefaultFolders.olFolderContacts); 

            return folder;
        }

        /// <summary>
        /// Storage is keyed by FolderPath. An existing entry is reused so its server id and sync
        /// flag survive. A missing EntryID is filled from the folder. The model is always appended,
        /// so calling this twice for one folder gives two models that share one storage entry.
        /// </summary>
        public Calendar addNonSharedFolder(NetOffice.OutlookApi.MAPIFolder folder)
        {
            var outlookFolderName = folder.FolderPath;

            CalendarStateContainer calendarStorage = null;
            if (StateContainer.Instance.Calendars.TryGetValue(outlookFolderName, out calendarStorage) == false)
            {
                calendarStorage = new CalendarStateContainer();
                calendarStorage.MAPIFolderPath = outlookFolderName;
                calendarStorage.MAPIEntryId = folder.EntryID;

                StateContainer.Instance.Calendars.Add(outlookFolderName, calendarStorage);
            }
            if (String.IsNullOrEmpty(calendarStorage.MAPIEntryId))
            {
                calendarStorage.MAPIEntryId = folder.EntryID;

            }
            Calendar calendarModel = new Calendar(folder, m_zalneniaApi, calendarStorage);
            m_calendars.Add(calendarModel);
            return calendarModel;

        }

        /// <summary>
        /// Like addNonSharedFolder, but the storage key is the generated shared name and not a
        /// folder path. GetCalendarOptions and lookForRemovedCalendars rely on that same generated
        /// name, so these keys have to stay consistent.
        /// </summary>
        public Calendar addSharedFolder(string usernameOrEmail)
        {
            var folder = getSharedFolder(usernameOrEmail);
            var outlookFolderName = StateContainer.GenerateFolderNameForSharedCalendar(usernameOrEmail);

            // get state from state container
            // if not configured, then add
            CalendarStateContainer calendarStorage = null;
            if (StateContainer.Instance.Calendars.TryGetValue(outlookFolderName, out calendarStorage) == false)
            {
                calendarStorage = new CalendarStateContainer();
                calendarStorage.MAPIFolderPath = outlookFolderName;
                calendarStorage.MAPIEntryId = folder.EntryID;

                StateContainer.Instance.Calendars.Add(outlookFolderName, calendarStorage);
            }
            if (String.IsNullOrEmpty(calendarStorage.MAPIEntryId))
            {
                calendarStorage.MAPIEntryId = folder.EntryID;
            }
            Calendar calendarModel = new Calendar(folder, m_zalneniaApi, calendarStorage);
            m_calendars.Add(calendarModel);

            return calendarModel;
        }

        /// <summary>
        /// Unlike the shared variant, no storage lookup happens here. The model is constructed with
        /// null storage and appended to m_addressBooks.
        /// </summary>
        public AddressBook addAddressBookFolder(NetOffice.OutlookApi.MAPIFolder folder)
        {
            AddressBook addressBookModel = new AddressBook(folder, m_zalneniaApi, null);
            m_addressBooks.Add(addressBookModel);

            return addressBookModel;
        }

        public AddressBook addSharedAddressBookFolder(string usernameOrEmail)
        {
            var folder = getSharedAddressBookFolder(usernameOrEmail); 
            var outlookFolderName = StateContainer.GenerateFolderNameForSharedAddressBook(usernameOrEmail);

            // get state from state container
            // if not configured, then add
            AddressBookStateContainer addressBookStorage = null;
            if (StateContainer.Instance.AddressBooks.TryGetValue(outlookFolderName, out addressBookStorage) == false)
            {
                addressBookStorage = new AddressBookStateContainer();
                addressBookStorage.MAPIFolderPath = outlookFolderName;
                addressBookStorage.MAPIEntryId = folder.EntryID;

                StateContainer.Instance.AddressBooks.Add(outlookFolderName, addressBookStorage);
            }
            if (String.IsNullOrEmpty(addressBookStorage.MAPIEntryId))
            {                
                addressBookStorage.MAPIEntryId = folder.EntryID;
            }
            AddressBook addressBookModel = new AddressBook(folder, m_zalneniaApi, addressBookStorage);
            m_addressBooks.Add(addressBookModel);

            return addressBookModel;
        }

        /// <summary>
        /// Rebuilds the list from server entries marked enabled, treating each ExternalId as an
        /// Outlook EntryID. The server's id, name and enabled flag are copied onto each model. An
        /// entry whose folder cannot be opened is logged and skipped, so one bad id does not stop
        /// the rest.
        /// </summary>
        protected void instantiateEnabledAddressBookModels(IEnumerable<API.ServerAddressBook> ServerAddressBooks)
        {
            Log.debug("MainController::instantiateAddressBookModels");
            m_addressBooks = new List<AddressBook>();

            var nameSpace = m_addin.OutlookApplication.Session;

            foreach (API.ServerAddressBook serverAddressBook in ServerAddressBooks)
            {                
                if (serverAddressBook.Enabled == true)
                {
                    try
                    {
                        var folder = nameSpace.GetFolderFromID(serverAddressBook.ExternalId);
                        Log.debug("MainController::instantiateAddressBookModels: Found " + folder.FolderPath + ", " + serverAddressBook.Id);
                        AddressBook addressBookModel = addAddressBookFolder(folder);            
                        addressBookModel.Storage.ZalneniaAddressBookId = serverAddressBook.Id;
                        addressBookModel.Storage.ZalneniaAddressBookName = serverAddressBook.Name;
                        addressBookModel.Storage.SyncEnabled = serverAddressBook.Enabled;
                    } catch (System.Exception ex) {
                        Log.debug("MainController::instantiateAddressBookModels: unable to instantiate " + serverAddressBook.Id + " / " + serverAddressBook.Name + " / " + serverAddressBook.ExternalId);
                        Log.debug(ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the calendar list from enabled server entries. An ExternalId that starts with
        /// the shared prefix names another user. Example: prefix plus "alice" leads to
        /// addSharedFolder("alice"). Any other value is opened as an EntryID. Server id, name and
        /// enabled flag are copied onto each model, and failures are logged per entry.
        /// </summary>
        protected void instantiateEnabledCalendarModels(IEnumerable<API.ServerCalendar> ServerCalendars)
        {
            Log.debug("MainController::instantiateCalendarModels");
            m_calendars = new List<Calendar>();

            var nameSpace = m_addin.OutlookApplication.Session;

            foreach (API.ServerCalendar serverCalendar in ServerCalendars)            
            {
                try
                {
                    Calendar calendarModel = null;

                    if (serverCalendar.Enabled == true)
                    {
                        if (serverCalendar.ExternalId.StartsWith(StateContainer.SHARED_CALENDAR_PREFIX))
                        {
                            // Replace removes every occurrence of the prefix, not only the leading
                            // one.
                            var userName = serverCalendar.ExternalId.Replace(StateContainer.SHARED_CALENDAR_PREFIX, "");
                            calendarModel = this.addSharedFolder(userName);
                            Log.debug("MainController::instantiateCalendarModels: Found Shared " + serverCalendar.Name + ", " + serverCalendar.Id);
                        }
                        else
                        {
                            var folder = nameSpace.GetFolderFromID(serverCalendar.ExternalId);
                            calendarModel = this.addNonSharedFolder(folder);
                            Log.debug("MainController::instantiateCalendarModels: Found " + folder.FolderPath + ", " + serverCalendar.Id);
                        }

                        calendarModel.Storage.ZalneniaCalendarId = serverCalendar.Id;
                        calendarModel.Storage.ZalneniaCalendarName = serverCalendar.Name;
                        calendarModel.Storage.SyncEnabled = serverCalendar.Enabled;
                    }
                }
                catch (System.Exception ex)
                {
                    Log.debug("MainController::instantiateCalendarModels: unable to instantiate " + serverCalendar.Id + " / " + serverCalendar.Name + " / " + serverCalendar.ExternalId);
                    Log.debug(ex.ToString());
                }                
            }
        }


        /// <summary>
        /// Runs in three passes. It adds a model for every calendar folder in all stores, adds the
        /// shared calendars recorded in storage, and then copies server data onto matching models.
        /// A model matches when its server id, external id or folder path equals the server entry;
        /// Find takes the first match. Server entries with no local match are ignored, and local
        /// folders without one keep their stored settings.
        /// </summary>
        protected void instantiateAllCalendarModels(IEnumerable<API.ServerCalendar> ServerCalendars)
        {
            this.m_calendars = new List<Calendar>();

            Log.debug("MainController::instantiateAllCalendarModels:");

            // start from scratch
            this.m_calendars = new List<Calendar>();

            // find any folders in outlook
            IEnumerable<NetOffice.OutlookApi.MAPIFolder> outlookCalendarFolders = this.FindAllCalendarFolders();
            foreach (NetOffice.OutlookApi.MAPIFolder folder in outlookCalendarFolders)
            {
                Log.debug("  Found: " + folder.FolderPath + ":    " + folder.EntryID);
                this.addNonSharedFolder(folder);
            }
            // find any shared folders in state container
            foreach(KeyValuePair<string, CalendarStateContainer> kvp in StateContainer.Instance.Calendars)
            {
                CalendarStateContainer storage = kvp.Value;
                if (storage.IsSharedCalendar())
                {
                    try {
                        this.addSharedFolder(storage.SharedUsername());
                    } catch (System.Exception ex) {
                        Log.debug("MainController::instantiateCalendarModels: Unable to instantiate shared calendar");
                        Log.debug("MainController::instantiateCalendarModels: Exception: " + ex.ToString());
                    }
                }
            }

            // apply server info to existing folders
            Log.debug("  Applying changes from server");
            foreach (API.ServerCalendar serverCalendar in ServerCalendars)
            {
                try
                {
                    Log.debug("  " + serverCalendar.Type + ": " + serverCalendar.Name + " : " + serverCalendar.ExternalId);
                    Calendar localCalendar = this.m_calendars.Find(c => c.Storage.ZalneniaCalendarId == serverCalendar.Id || c.GetExternalId() == serverCalendar.ExternalId || c.Storage.MAPIFolderPath == serverCalendar.ExternalId);
                    if (localCalendar != null)
                    {
                        Log.debug("     Found matching. ");
                        CalendarStateContainer storage = localCalendar.Storage;
                        storage.ZalneniaCalendarId = serverCalendar.Id;
                        storage.ZalneniaCalendarName = serverCalendar.Name;
                        storage.SyncEnabled = serverCalendar.Enabled;
                    }                 
                }
                catch (System.Exception ex)
                {
                    Log.debug("MainController::exception applying server changes for " + serverCalendar.Id + " external_id: " + serverCalendar.ExternalId);
                    Log.debug("Exception: " + ex.ToString());
                }
            }

            return;
        }

        /// <summary>
        /// Runs once per start cycle. It adds a model for each local calendar or contacts folder
        /// whose EntryID matches no existing model's external id, so the settings dialog can list
        /// folders the fast load path skipped.
        /// </summary>
        protected void instantiateMissingModelsForSettings()
        {
            if (m_modelsInstantiatedForSettings == true) return;

            Log.debug("MainController::instantiateMissingModelsForSettings:");

            foreach (NetOffice.OutlookApi.MAPIFolder calendarFolder in this.FindAllCalendarFolders())
            {
                Calendar calendarModel = this.m_calendars.Find(c=>c.GetExternalId() == calendarFolder.EntryID);
                if (calendarModel == null)
                {
                    this.addNonSharedFolder(calendarFolder);
                }
            }

            foreach (NetOffice.OutlookApi.MAPIFolder addressBookFolder in this.FindAllAddressBookFolders())
            {
                AddressBook addressBookModel = this.m_addressBooks.Find(c => c.GetExternalId() == addressBookFolder.EntryID);
                if (addressBookModel == null)
                {
                    this.addAddressBookFolder(addressBookFolder);
                }
            }
            

            m_modelsInstantiatedForSettings = true;
        }

        /// <summary>
        /// Uses the same three passes as the calendar version. Each local contacts folder gets a
        /// model with null storage; storage-recorded shared address books are added through
        /// addSharedAddressBookFolder. Server data goes to the first model matching by id, external
        /// id or folder path.
        /// </summary>
        protected void instantiateAllAddressBookModels(IEnumerable<API.ServerAddressBook> ServerAddressBooks)
        {
            Log.debug("MainController::instantiateAddressBookrModels:");

            // start from scratch
            this.m_addressBooks = new List<AddressBook>();

            // find any folders in outlook
            IEnumerable<NetOffice.OutlookApi.MAPIFolder> outlookAddressBookFolders = this.FindAllAddressBookFolders();
            foreach (NetOffice.OutlookApi.MAPIFolder folder in outlookAddressBookFolders)
            {
                Log.debug("  Found: " + folder.FolderPath + ":    " + folder.EntryID);
                AddressBook addressBookModel = new AddressBook(folder, m_zalneniaApi, null);
                this.m_addressBooks.Add(addressBookModel);
            }

            // find any shared folders in state container
            foreach (KeyValuePair<string, AddressBookStateContainer> kvp in StateContainer.Instance.AddressBooks)
            {
                AddressBookStateContainer storage = kvp.Value;
                if (storage.IsSharedAddressBook())
                {
                    try
                    {
                        Log.debug("  Found/Adding Shared: " + storage.ZalneniaAddressBookName + " / " + storage.SharedUsername());
                        this.addSharedAddressBookFolder(storage.SharedUsername());
                    }
                    catch (System.Exception ex)
                    {
                        Log.debug("MainController::instantiateAllAddressBookModels: Unable to instantiate shared address book");
                        Log.debug("MainController::instantiateAllAddressBookModels: Exception: " + ex.ToString());
                    }
                }
            }

            // apply server info to existing folders
            Log.debug("  Applying changes from server");
            foreach (API.ServerAddressBook serverAddressBook in ServerAddressBooks)
            {
                try
                {
                    Log.debug("  " + serverAddressBook.Type + ": " + serverAddressBook.Id + " : " + serverAddressBook.ExternalId);
                    AddressBook localAddressBook = this.m_addressBooks.Find(ab => ab.Storage.ZalneniaAddressBookId == serverAddressBook.Id || ab.GetExternalId() == serverAddressBook.ExternalId || ab.Storage.MAPIFolderPath == serverAddressBook.ExternalId);
                    if (localAddressBook != null)
                    {
                        Log.debug("     Found matching. ");
                        AddressBookStateContainer storage = localAddressBook.Storage;
                        storage.ZalneniaAddressBookId = serverAddressBook.Id;
                        storage.ZalneniaAddressBookName = serverAddressBook.Name;
                        storage.SyncEnabled = serverAddressBook.Enabled;
                    }
                }
                catch (System.Exception ex)
                {
                    Log.debug("MainController::exception applying server changes for " + serverAddressBook.Id + " external_id: " + serverAddressBook.ExternalId);
                    Log.debug("Exception: " + ex.ToString());
                }
            }

            return;
        }

        /// <summary>
        /// Returns whether a background sync was launched. Unless forced, it needs AutoSync on and
        /// the interval elapsed. Example: with 60 minutes and the last auto-sync at 10:00, a check
        /// at 10:30 compares 10:00 with 9:30 and skips, while a check at 11:05 compares it with
        /// 10:05 and syncs. LastAutoSync is stamped before the launch.
        /// </summary>
        internal bool DoAutoSync(bool force = false)
        {
            bool syncIsRunning = false;
            try
            {
                if (!force && !StateContainer.Instance.AutoSync)
                {                    
                    return false;
                }
                if (m_syncing)
                {                    
                    return false;
                }
                // When the server sent no interval, the default of 60 minutes is used.
                int autoSyncEveryMinutes = StateContainer.Instance.AutoSyncEveryMinutes ?? DEFAULT_AUTO_SYNC_EVERY_MINUTES;
                if (!force && (
                      StateContainer.Instance.LastAutoSync > DateTime.Now.AddMinutes(0 - autoSyncEveryMinutes))
                ) {
                    return false;
                }

                StateContainer.Instance.LastAutoSync = DateTime.Now;
                StateContainer.Instance.Save();
                Log.debug("MainController::DoAutoSync running sync");              
                syncIsRunning = SyncNow();
            }
            finally
            {
                // SyncNow returns as soon as the worker is queued, so this timestamp records when
                // the sync was launched, not when it finished.
                if (syncIsRunning)
                {
                    StateContainer.Instance.LastAutoSyncCompletion = DateTime.Now;
                    StateContainer.Instance.Save();
                }
            }
            return syncIsRunning;
        }

        /// <summary>
        /// Replaces any existing timer with one that first fires after one minute and then every
        /// minute. The callback runs on a thread-pool thread, checks AutoSync, and posts DoAutoSync
        /// to the UI context. DoAutoSync applies the interval, so a sync begins at the first tick
        /// after the interval has elapsed.
        /// </summary>
        protected void startSyncTimer()
        {
            if (m_syncTimer != null)
            {
                this.stopSyncTimer();
            }

            int period = 1 * 60 * 1000; // minutes * seconds * ms
            
            Log.debug("MainController::SyncTimer: starting" );
            m_syncTimer = new System.Threading.Timer(o =>
            {
                if (StateContainer.Instance.AutoSync)
                {
                    // marshal back to Outlook's UI Thread
                    m_uiContext.Post(new SendOrPostCallback(delegate(object po)
                    {
                        DoAutoSync();
                    }), null);
                }                
            }, null, period, period);
        }

        /// <summary>
        /// Disposing the timer stops future callbacks. Nulling the field lets startSyncTimer tell
        /// that no timer is running.
        /// </summary>
        protected void stopSyncTimer()
        {
            if (m_syncTimer != null)
            {
                Log.debug("MainController::SyncTimer: stopping");  
                m_syncTimer.Dispose();
                m_syncTimer = null;
            }
        }

        /// <summary>
        /// Receives true when the sync loops ran to the end without an outer exception. Per-item
        /// failures are logged inside the loops and do not make it false.
        /// </summary>
        internal delegate void SyncNowCallback(bool result);

        internal bool SyncCalendarNow(int zalnenia_calendar_id, SyncNowCallback callback = null)
        {
            return this.SyncNow(onlyCalendarId: zalnenia_calendar_id, callback: callback);
        }

        internal bool SyncAddressBookNow(int zalnenia_address_book_id, SyncNowCallback callback = null)
        {
            return this.SyncNow(onlyAddressBookId: zalnenia_address_book_id, callback: callback);
        }

        /// <summary>
        /// With no filter, it syncs every model with SyncEnabled set. With onlyCalendarId, it syncs
        /// only the calendar with that server id, whatever its flag, and no address books.
        /// onlyAddressBookId does the reverse. Address books sync before calendars, and each item's
        /// exception is logged without stopping the others. The return value only says whether a
        /// worker was launched; the outcome goes to the callback.
        /// </summary>
        internal bool SyncNow(int? onlyCalendarId = null, int? onlyAddressBookId = null, SyncNowCallback callback = null)
        {
            if (onlyCalendarId != null)
            {
                Log.debug("MainController::SyncNow:  onlyCalendarId=" + onlyCalendarId.Value);
            }
            else if (onlyAddressBookId != null)
            {
                Log.debug("MainController::SyncNow:  onlyAddressBookId=" + onlyAddressBookId.Value);
            }
            else
            {
                Log.debug("MainController::SyncNow: ALL");
            }

            Log.debug("MainController::syncNow:");
            bool syncIsRunning = false;
            bool result = false;
	
            // Starts nothing while another sync runs or before the calendar list exists. In that
            // case it returns false and the callback is never called.
            if (false == m_syncing && null != m_calendars && ! (m_calendars.Count < 0))
            {
                this.m_syncing = true;
                syncIsRunning = true;
                // The flag is set and the UI refreshed before the worker is queued, so the buttons
                // are disabled before any background work begins.
                this.updateUI();

                BackgroundWorkerHelper.Run(
                    delegate(object s, DoWorkEventArgs e)
                    {
                        Log.debug("MainController::sync: Syncing in background");
                        try
                        {
                            foreach (AddressBook addressBook in m_addressBooks)
                            {
                                try
                                {
                                    bool shouldSync;
                                    if (onlyAddressBookId == null && onlyCalendarId == null && addressBook.Storage.SyncEnabled)
                                    {
                                        shouldSync = true;
                                    } 
                                    else if (onlyAddressBookId != null && addressBook.Storage.ZalneniaAddressBookId == onlyAddressBookId)
                                    {
                                        shouldSync = true;
                                    }
                                    else
                                    {
                                        shouldSync = false;
                                    }

                                    if (shouldSync)
                                    {
                                        Log.debug("MainController::syncNow: Syncing address book " + addressBook.Storage.MAPIFolderPath);
                                        addressBook.Sync();
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    Log.debug("Exception caught while syncing address book: " + ex.ToString());
                                }
                            }

                            foreach (Calendar calendar in m_calendars)
                            {
                                try
                                {
                                    bool shouldSync;
                                    if (onlyAddressBookId == null && onlyCalendarId == null && calendar.Storage.SyncEnabled == true)
                                    {
                                        shouldSync = true;
                                    }
                                    else if (onlyCalendarId != null && calendar.Storage.ZalneniaCalendarId == onlyCalendarId)
                                    {
                                        shouldSync = true;
                                    } 
                                    else
                                    {
                                        shouldSync = false;
                                    }

                                    if (shouldSync)
                                    {                                        
                                        Log.debug("MainController::syncNow: Syncing calendar " + calendar.Storage.MAPIFolderPath);
                                        calendar.Sync();
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    Log.debug("Exception caught while syncing calendar: " + ex.ToString());
                                    if (ex.InnerException != null)
                                    {
                                        Log.debug("  InnerException: " + ex.InnerException.ToString());
                                    }
                                }
                            }
                            result = true;
                        }
                        catch (ClientUpdateNeeded ex)
                        {
                            Log.debug("MainController::syncNow:  ClientUpdateNeeded: " + ex.Url);
                        }
                        catch (System.Exception ex)
                        {
                            Log.debug("MainController::SyncNow: caught exception in main loop: " + ex.ToString());
                        }
                    },
                    delegate(object s, RunWorkerCompletedEventArgs e)
                    {
                        try
                        {
                            if (m_zalneniaApi.UpdateAvailableUrl != null)
                            {
                                this.promptToDownloadUpdate();
                                if (m_zalneniaApi.UpdateRequired)
                                {
                                    return;
                                }
                            }
                            Log.debug("MainController::syncNow: marshal complete");
                            StateContainer.Instance.Save();
                            this.m_syncing = false;
                            this.updateUI();
                            if (callback != null)
                            {
                                callback(result);
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Log.debug("MainController::SyncNow: caught exception in UI thread: " + ex.ToString());
                        }
                    }

              );
            }

            return syncIsRunning;
        }

        /// <summary>
        /// Walks every folder in every store of the session and collects each one whose default
        /// item type is a contact item.
        /// </summary>
        protected List<NetOffice.OutlookApi.MAPIFolder> FindAllAddressBookFolders()
        {
            Log.debug("MainController::FindAllAddrssBookFolders: starting");
            var nameSpace = m_addin.OutlookApplication.Session;

            List<NetOffice.OutlookApi.MAPIFolder> result = new List<NetOffice.OutlookApi.MAPIFolder>();
            FindAllAddressBookFoldersHelper(nameSpace.Folders, result);

            Log.debug("MainController::FindAllAddrssBookFolders: stopping");
            return result;
        }

        /// <summary>
        /// Limits the search to the tree holding the default Contacts folder by starting from that
        /// folder's parent, so folders from other stores are left out.
        /// </summary>
        protected List<NetOffice.OutlookApi.MAPIFolder> FindUsersAddressBookFolders()
        {
            Log.debug("MainController::FindUsersAddressBookFolders: starting");
            var nameSpace = m_addin.OutlookApplication.Session;
            List<NetOffice.OutlookApi.MAPIFolder> result = new List<NetOffice.OutlookApi.MAPIFolder>();

            NetOffice.OutlookApi.MAPIFolder parentFolder = (NetOffice.OutlookApi.MAPIFolder)nameSpace.GetDefaultFolder(NetOffice.OutlookApi.Enums.OlDefaultFolders.olFolderContacts).Parent;

            FindAllAddressBookFoldersHelper(parentFolder.Folders, result);

            Log.debug("MainController::FindUsersAddressBookFolders: stopping");
            return result;
        }

        /// <summary>
        /// Depth-first: a folder is added before its subfolders. An exception while reading one
        /// folder skips that folder and its subtree, while its siblings are still visited.
        /// </summary>
        protected void FindAllAddressBookFoldersHelper(NetOffice.OutlookApi._Folders folders, List<NetOffice.OutlookApi.MAPIFolder> result)
        {

            foreach (NetOffice.OutlookApi.MAPIFolder folder in folders)
            {
                try { 
                if (folder.DefaultItemType == NetOffice.OutlookApi.Enums.OlItemType.olContactItem)
                {                    
                        result.Add(folder);
                    }
                if (folder.Folders.Count > 0)
                {
                    FindAllAddressBookFoldersHelper(folder.Folders, result);
                }
                }
                catch (System.Exception ex)
                {
                    Log.debug("MainController::FindAllAddressBookFoldersHelper: Exception:");
                    Log.debug(Utilities.GetExceptionDetails(ex));
                }
            }
        }

        

        /// <summary>
        /// Walks every store of the session and collects each folder whose default item type is an
        /// appointment item.
        /// </summary>
        protected List<NetOffice.OutlookApi.MAPIFolder> FindAllCalendarFolders()
        {
            Log.debug("MainController::FindAllCalendarFolders: starting");
            var nameSpace = m_addin.OutlookApplication.Session;

            List<NetOffice.OutlookApi.MAPIFolder> result = new List<NetOffice.OutlookApi.MAPIFolder>();
            FindAllCalendarFoldersHelper(nameSpace.Folders, result);

            Log.debug("MainController::FindAllCalendarFolders: stopping");
            return result;
        }

        /// <summary>
        /// Starts from the parent of the default Calendar folder, so only calendars in that store's
        /// tree are returned.
        /// </summary>
        protected List<NetOffice.OutlookApi.MAPIFolder> FindUsersCalendarFolders()
        {
            Log.debug("MainController::FindUsersCalendarFolders: starting");
            var nameSpace = m_addin.OutlookApplication.Session;
            List<NetOffice.OutlookApi.MAPIFolder> result = new List<NetOffice.OutlookApi.MAPIFolder>();

            NetOffice.OutlookApi.MAPIFolder parentFolder = (NetOffice.OutlookApi.MAPIFolder)nameSpace.GetDefaultFolder(NetOffice.OutlookApi.Enums.OlDefaultFolders.olFolderCalendar).Parent;

            FindAllCalendarFoldersHelper(parentFolder.Folders, result);
            
            Log.debug("MainController::FindUsersCalendarFolders: stopping");
            return result;
        }

        /// <summary>
        /// Depth-first like the contacts helper, with parents before children. A failure on one
        /// folder drops that folder's subtree only.
        /// </summary>
        protected void FindAllCalendarFoldersHelper(NetOffice.OutlookApi._Folders folders, List<NetOffice.OutlookApi.MAPIFolder> result)
        {

            foreach (NetOffice.OutlookApi.MAPIFolder folder in folders)
            {
                try {
                    if (folder.DefaultItemType == NetOffice.OutlookApi.Enums.OlItemType.olAppointmentItem)
                    {
                        result.Add(folder);
                    }
                    if (folder.Folders.Count > 0)
                    {
                        FindAllCalendarFoldersHelper(folder.Folders, result);
                    }
                }
                catch (System.Exception ex)
                {
                    Log.debug("MainController::FindAllCalendarFoldersHelper: Exception:");
                    Log.debug(Utilities.GetExceptionDetails(ex));
                }
            }
        }


        /// <summary>
        /// Builds the choices offered for calendars. A shared name gives one entry whose Name and
        /// ExternalId are both the generated shared name, the same key addSharedFolder stores
        /// under. Otherwise each folder's path becomes the Name and its EntryID the ExternalId,
        /// which the enabled-only load path later passes to GetFolderFromID.
        /// </summary>
        internal List<CalendarInfo> GetCalendarOptions(bool includeAllFolders = true, string sharedName = null)
        {
            List<CalendarInfo> result = new List<CalendarInfo>();

            if (!string.IsNullOrEmpty(sharedName))
            {
                var folder = this.getSharedFolder(sharedName);
                result.Add(new CalendarInfo() { Name = StateContainer.GenerateFolderNameForSharedCalendar(sharedName), ExternalId = StateContainer.GenerateFolderNameForSharedCalendar(sharedName) });
            }
            else
            {
                if (includeAllFolders)
                {
                    foreach (NetOffice.OutlookApi.MAPIFolder folder in this.FindAllCalendarFolders())
                    {
                        result.Add(new CalendarInfo() { Name = folder.FolderPath, ExternalId = folder.EntryID });
                    }
                }
                else
                {
                    foreach (NetOffice.OutlookApi.MAPIFolder folder in this.FindUsersCalendarFolders())
                    {
                        result.Add(new CalendarInfo() { Name = folder.FolderPath, ExternalId = folder.EntryID });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Mirrors GetCalendarOptions for contacts folders. A shared name yields one entry keyed by
        /// the generated shared address book name; otherwise every store, or only the default
        /// store's tree, is listed by path and EntryID.
        /// </summary>
        internal List<AddressBookInfo> GetAddressBookOptions(bool includeAllFolders = true, string sharedName = null)
        {
            List<AddressBookInfo> result = new List<AddressBookInfo>();

            if (!string.IsNullOrEmpty(sharedName))
            {
                var folder = this.getSharedAddressBookFolder(sharedName);
                result.Add(new AddressBookInfo() { Name = StateContainer.GenerateFolderNameForSharedAddressBook(sharedName), ExternalId = StateContainer.GenerateFolderNameForSharedAddressBook(sharedName) });
            }
            else
            {
                if (includeAllFolders)
                {
                    foreach (NetOffice.OutlookApi.MAPIFolder folder in this.FindAllAddressBookFolders())
                    {
                        result.Add(new AddressBookInfo() { Name = folder.FolderPath, ExternalId = folder.EntryID });
                    }
                }
                else
                {
                    foreach (NetOffice.OutlookApi.MAPIFolder folder in this.FindUsersAddressBookFolders())
                    {
                        result.Add(new AddressBookInfo() { Name = folder.FolderPath, ExternalId = folder.EntryID });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Logs appointments in the default store's calendar that start from the start of today
        /// through 30 days later, with their links, attendees and recipients. The bounds are
        /// written with the "g" format, short date plus short time in the current culture, for
        /// Outlook's Find filter.
        /// </summary>
        protected void iterateAppointments()
        {
            DateTime SearchBegin = DateTime.Today;
            string searchBeginText = SearchBegin.ToString("g");


            DateTime SearchEnd = SearchBegin.AddDays(30);
            
            string searchEndText = SearchEnd.ToString("g");
            NetOffice.OutlookApi._NameSpace nameSpace = m_addin.OutlookApplication.Session;

            NetOffice.OutlookApi.MAPIFolder folder = nameSpace.DefaultStore.GetDefaultFolder(NetOffice.OutlookApi.Enums.OlDefaultFolders.olFolderCalendar);
            NetOffice.OutlookApi._Items folderItems = folder.Items;

            // IncludeRecurrences expands recurring series into individual occurrences, and sorting
            // by Start gives Find and FindNext a start-time order to walk.
            folderItems.IncludeRecurrences = true;
            folderItems.Sort("[Start]", false);
            Object Item = folderItems.Find("[Start] <= '" + searchEndText + "' AND [Start] >= '" + searchBeginText + "'");

            while (Item != null)
            {
                if (Item is NetOffice.OutlookApi.AppointmentItem)
                {
                    NetOffice.OutlookApi.AppointmentItem appointment = Item as NetOffice.OutlookApi.AppointmentItem;
                    string entryID = appointment.EntryID;
                    if (appointment.IsRecurring)
                    {
                        // Occurrences of one series share an EntryID, so the start time in UTC,
                        // formatted as yyyyMMddHHmm, is appended to give each occurrence its own
                        // key.
                        entryID = entryID + appointment.StartUTC.ToString("yyyyMMddHHmm");

                        Log.debug("Recurring Appointment: " + entryID + ", " + appointment.StartUTC.ToString() + ", " + appointment.Subject + ", " + appointment.LastModificationTime.ToString());
                    }
                    else
                    {
                        Log.debug("Appointment: " + entryID + ", " + appointment.StartUTC.ToString() + ", " + appointment.Subject + ", " + appointment.LastModificationTime.ToString());
                    }

                    // Only links that point to contact items are logged, with the contact's first
                    // name and business phone.
                    if (appointment.Links.Count > 0)
                    {
                        foreach (NetOffice.OutlookApi.Link link in appointment.Links)
                        {
                            if (link.Item is NetOffice.OutlookApi.ContactItem)
                            {
                                NetOffice.OutlookApi.ContactItem contact = link.Item as NetOffice.OutlookApi.ContactItem;
                                Log.debug("   Link:" + contact.FirstName + "  Phone:" + contact.BusinessTelephoneNumber);
                            }

                        }
                    }

                    if (appointment.RequiredAttendees.Length > 0)
                    {
                        Log.debug("   " + appointment.RequiredAttendees);
                    }


                    // Resolve runs before AddressEntry is used. The contact's first name is logged
                    // only when the recipient resolves and its address entry maps to a contact.
                    if (appointment.Recipients.Count > 0)                    
                    {
                        foreach (NetOffice.OutlookApi.Recipient recipient in appointment.Recipients)
                        {
                            Log.debug("   Recipient: " + recipient.Name + ", " + recipient.Address);
                            if (recipient.Resolve() && recipient.AddressEntry.GetContact() != null)
                            {
                                Log.debug("     Contact:" + recipient.AddressEntry.GetContact().FirstName);
                            }
                        }
                    }

                }

                // FindNext continues with the filter set by Find and returns null after the last
                // match, which ends the loop.
                Item = folderItems.FindNext();
            }
        }
    }
}
