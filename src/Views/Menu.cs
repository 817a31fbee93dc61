/*
 * Builds a custom popup menu on the menu bar of Outlook's active explorer window, with Login,
 * Logout, Sync, Settings and About buttons. Each button's visibility and enabled state come from
 * the public flags, and every click is passed on as OnButtonClicked with a fixed string id.
 * Callers set the flags, call CreateMenu, and later change the flags and call Invalidate to push
 * the new state onto the existing buttons. RemoveMenu deletes the popup this instance made,
 * searches the bar by tag for a leftover one, and then drops all button references.
 */
namespace Zalnenia.Views
{
    using System;
    using System.Windows.Forms;
    using NetOffice.OutlookApi;
    using NetOffice.OfficeApi.Enums;
    using NetOffice.OfficeApi;
    using static Zalnenia.Utilities;
    using Zalnenia;

    public class Menu
    {
        /// <summary>
        /// The Outlook application whose active explorer hosts the menu, used both when building
        /// and when removing it.
        /// </summary>
        protected NetOffice.OutlookApi.Application m_application;

        public Menu(NetOffice.OutlookApi.Application application)
        {
            this.m_application = application;
            // All flags start false, so Login, Logout and Sync are hidden and Sync and Settings
            // are disabled until the caller sets them.
            this.LoginButtonVisible = false;
            this.LogoutButtonVisible = false;
            this.SyncButtonVisible = false;
            this.SyncButtonEnabled = false;
            this.SettingsButtonEnabled = false;
        }

        /// <summary>
        /// Raised with the ids "loginButton", "logoutButton", "syncButton", "settingsButton" or
        /// "aboutButton", the same strings Ribbon.OnAction sends, so one handler can serve both
        /// views.
        /// </summary>
        public event EventHandler<EventArgs<string>> OnButtonClicked;

        /// <summary>
        /// Called from RemoveMenu's finally block, so created() returns false afterwards and
        /// Invalidate does nothing until CreateMenu runs again.
        /// </summary>
        protected void reset()
        {
            // all references to the menus are invalid
            this.m_menuBar = null;
            this.m_myMenuBar = null;
            this.m_signinButton = null;
            this.m_logoutButton = null;
            this.m_syncButton = null;
            this.m_settingsButton = null;
            this.m_aboutButton = null;
        }

        public bool LoginButtonVisible { get; set; }
        public bool LogoutButtonVisible { get; set; }
        public bool SyncButtonVisible { get; set; }
        public bool SyncButtonEnabled { get; set; }
        public bool SettingsButtonEnabled { get; set; }

        private CommandBar m_menuBar = null;
        private CommandBarPopup m_myMenuBar = null;
        private CommandBarButton m_signinButton = null;
        private CommandBarButton m_logoutButton = null;
        private CommandBarButton m_syncButton = null;
        private CommandBarButton m_settingsButton = null;
        private CommandBarButton m_aboutButton = null;

        public void CreateMenu()
        {
            // Removing first means repeated CreateMenu calls do not stack duplicate popups on the
            // bar.
            RemoveMenu();
            try
            {
                // A failure anywhere in building, including having no active explorer, ends in the
                // message box below, and any controls added before the failure stay on the bar.
                m_menuBar = m_application.ActiveExplorer().CommandBars.ActiveMenuBar;
                m_myMenuBar = (CommandBarPopup)m_menuBar.Controls.Add(MsoControlType.msoControlPopup);
                if (m_myMenuBar != null)
                {
                    m_myMenuBar.Caption = "Zalnenia";
                    // RemoveMenu's FindControl looks for this tag to delete a popup it no longer
                    // holds a reference to.
                    m_myMenuBar.Tag = "zalnenia_menu";

                    m_signinButton = (CommandBarButton)m_myMenuBar.Controls.Add(MsoControlType.msoControlButton);
                    m_signinButton.Style = MsoButtonStyle.msoButtonIconAndCaption;
                    m_signinButton.Caption = "Login";
                    m_signinButton.Tag = "zalnenia_menu_login";
                    // The flags are read only once here, so later flag changes reach the buttons
                    // only through Invalidate.
                    m_signinButton.Visible = LoginButtonVisible;
                    m_signinButton.Enabled = true;
                    m_signinButton.ClickEvent += new CommandBarButton_ClickEventHandler(m_signinButton_ClickEvent);

                    m_logoutButton = (CommandBarButton)m_myMenuBar.Controls.Add(MsoControlType.msoControlButton);
                    m_logoutButton.Style = MsoButtonStyle.msoButtonIconAndCaption;
                    m_logoutButton.Caption = "Logout";
                    m_logoutButton.Tag = "zalnenia_menu_logout";
                    m_logoutButton.Visible = LogoutButtonVisible;
                    m_logoutButton.Enabled = true;
                    m_logoutButton.ClickEvent += new CommandBarButton_ClickEventHandler(m_logoutButton_ClickEvent);

                    m_syncButton = (CommandBarButton)m_myMenuBar.Controls.Add(MsoControlType.msoControlButton);
                    m_syncButton.Style = MsoButtonStyle.msoButtonIconAndCaption;
                    // This caption lasts only until the first Invalidate, which replaces it with
                    // "Sync Now" or "Syncing...".
                    m_syncButton.Caption = "Sync";
                    m_syncButton.Tag = "zalnenia_menu_sync";
                    m_syncButton.Visible = SyncButtonVisible;
                    m_syncButton.Enabled = SyncButtonEnabled;
                    m_syncButton.ClickEvent += new CommandBarButton_ClickEventHandler(m_syncButton_ClickEvent);

                    m_settingsButton = (CommandBarButton)m_myMenuBar.Controls.Add(MsoControlType.msoControlButton);
                    m_settingsButton.Style = MsoButtonStyle.msoButtonIconAndCaption;
                    m_settingsButton.Caption = "Settings";
                    m_settingsButton.Tag = "zalnenia_menu_settings";
                    // Settings is always visible and only its enabled state follows a flag, while
                    // About is always visible and enabled.
                    m_settingsButton.Visible = true;
                    m_settingsButton.Enabled = SettingsButtonEnabled;
                    m_settingsButton.ClickEvent += new CommandBarButton_ClickEventHandler(m_settingsButton_ClickEvent);

                    m_aboutButton = (CommandBarButton)m_myMenuBar.Controls.Add(MsoControlType.msoControlButton);
                    m_aboutButton.Style = MsoButtonStyle.msoButtonIconAndCaption;
                    m_aboutButton.Caption = "About";
                    m_aboutButton.Tag = "zalnenia_menu_about";
                    m_aboutButton.Visible = true;
                    m_aboutButton.Enabled = true;
                    m_aboutButton.ClickEvent += new CommandBarButton_ClickEventHandler(m_aboutButton_ClickEvent);

                }
            }
            catch (Exception e)
            {
                // The error is shown but not rethrown, so CreateMenu returns normally even when
                // the menu is incomplete.
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// True from a successful popup creation until RemoveMenu clears the reference.
        /// </summary>
        protected bool created()
        {
            return m_myMenuBar != null;
        }

        /// <summary>
        /// Copies the current flag values onto the live buttons. For example, with
        /// SyncButtonEnabled false the sync button reads "Syncing..." and is disabled, and with it
        /// true it reads "Sync Now" and is enabled.
        /// </summary>
        public void Invalidate()
        {
            Log.debug("Menu::Invalidate: " + SyncButtonEnabled, false);
            if (created())
            {
                m_signinButton.Visible = LoginButtonVisible;
                m_logoutButton.Visible = LogoutButtonVisible;
                m_syncButton.Visible = SyncButtonVisible;
                m_syncButton.Caption = SyncButtonEnabled? "Sync Now" : "Syncing...";
                m_syncButton.Enabled = SyncButtonEnabled;
                m_settingsButton.Enabled = SettingsButtonEnabled;
            }
        }

        /// <summary>
        /// Each click handler ignores its arguments and only raises OnButtonClicked with its
        /// button's id.
        /// </summary>
        private void m_syncButton_ClickEvent(CommandBarButton Ctrl, ref bool CancelDefault)
        {
            OnButtonClicked(this, new EventArgs<string>("syncButton"));
        }
        private void m_signinButton_ClickEvent(CommandBarButton Ctrl, ref bool CancelDefault)
        {
            OnButtonClicked(this, new EventArgs<string>("loginButton"));
        }
        private void m_logoutButton_ClickEvent(CommandBarButton Ctrl, ref bool CancelDefault)
        {
            OnButtonClicked(this, new EventArgs<string>("logoutButton"));
        }
        private void m_settingsButton_ClickEvent(CommandBarButton Ctrl, ref bool CancelDefault)
        {
            OnButtonClicked(this, new EventArgs<string>("settingsButton"));
        }
        private void m_aboutButton_ClickEvent(CommandBarButton Ctrl, ref bool CancelDefault)
        {
            OnButtonClicked(this, new EventArgs<string>("aboutButton"));
        }

        public void RemoveMenu()
        {
            // The removal runs in two stages, each with its own catch, so a failure deleting the
            // tracked popup still lets the tag search run.
            try
            {
                Log.debug("Menu::RemoveMenu: Removing my menu 1", false);
                if (m_myMenuBar != null)
                {
                    Log.debug("Menu::RemoveMenu: Removing my menu... calling delete", false);

                    // Deleting the popup also removes the buttons it contains.
                    m_myMenuBar.Delete();
                    m_myMenuBar = null;
                }
            }
            catch (Exception e)
            {
                Log.debug("Exception caught while removing menu: " + e.Message, false);
                if (e.InnerException != null)
                {
                    Log.debug("  InnerException: " + e.InnerException.Message, false);
                }
                // ignore in case the menu has already been removed
            }
            try
            {
                try
                {
                    Log.debug("Menu::RemoveMenu: Looking for old menu", false);

                       // still here. make sure we did not miss an old menu this should never happen
                       Explorer explorer = m_application.ActiveExplorer();
                       if (explorer != null)
                    {
                        Log.debug("Menu::RemoveMenu: Looking for old menu... found explorer", false);

                        CommandBar activeMenuBar = explorer.CommandBars.ActiveMenuBar;
                        if (activeMenuBar != null)
                        {
                            Log.debug("Menu::RemoveMenu: Looking for old menu... found activeMenuBar", false);

                            // FindControl returns only the first control of popup type with this
                            // tag, so each call deletes at most one leftover.
                            CommandBarPopup oldMenu = (CommandBarPopup)activeMenuBar.FindControl(
                                            MsoControlType.msoControlPopup, null, "zalnenia_menu");
                            if (oldMenu != null)
                            {
                                Log.debug("Menu::RemoveMenu: Looking for old menu... found old menu... removing", false);

                                oldMenu.Delete();
                            }
                        }
                    }
                }
                catch (Exception e2)
                {
                    Log.debug("Exception caught while removing menu: " + e2.Message, false);
                    if (e2.InnerException != null)
                    {
                        Log.debug("  InnerException: " + e2.InnerException.Message, false);
                    }
                    // ignore in case the menu has already been removed
                }
            }
            finally
            {
                // Runs even when both stages threw, so the references are always cleared at the
                // end.
                reset();
            }
        }

    }
}
