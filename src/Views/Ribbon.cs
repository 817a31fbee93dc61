/*
 * Supplies Outlook's explorer ribbon markup from an embedded resource and answers the ribbon's
 * callbacks. The visible and enabled callbacks are computed from the public flags, and clicks are
 * passed on as OnButtonClicked with the control id. Office caches these answers, so callers change
 * the flags and then call Invalidate. Invalidate only works once OnRibbonLoaded has stored the
 * IRibbonUI that Office hands over.
 */
namespace Zalnenia.Views
{
    using System.Windows.Forms;
    using NetOffice.OfficeApi;
    using static Zalnenia.Utilities;
    using System.Reflection;
    using System.IO;
    using System;

    public class Ribbon : IRibbonExtensibility
    {
        /// <summary>
        /// Stays null until OnRibbonLoaded runs, and until then Invalidate does nothing.
        /// </summary>
        private IRibbonUI m_ribbon;


        public bool LoginButtonVisible { get; set; }
        public bool LogoutButtonVisible { get; set; }
        /// <summary>
        /// This flag chooses between two ribbon controls, showing syncButton when true and
        /// syncingButton when false.
        /// </summary>
        public bool SyncButtonEnabled { get; set; }
        public bool SettingsButtonEnabled { get; set; }

        public Ribbon()
        {
            this.LoginButtonVisible = false;
            this.LogoutButtonVisible = false;
            this.SyncButtonEnabled = false;
            this.SettingsButtonEnabled = false;

        }

        #region IRibbonExtensibility Members

        public string GetCustomUI(string RibbonID)
        {
            // Only the explorer window ribbon gets markup, and every other ribbon id gets an empty
            // string, meaning no customisation.
            if (RibbonID == "Microsoft.Outlook.Explorer")
            {
                try
                {
                    return ReadRessourceFile("RibbonUI.xml");
                }
                catch (Exception e)
                {
                    // {1} is the newline, so "Details:" sits between two pairs of line breaks with
                    // the exception message after it.
                    string detailedMessage = string.Format("{1}{1}Details:{1}{1}{0}", e.Message, Environment.NewLine);
                    MessageBox.Show("An error occured in GetCustomUI: " + detailedMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Returning empty after the error lets Outlook carry on without the custom
                    // ribbon.
                    return "";
                }
            }
            else return "";
        }

        #endregion

        public void OnRibbonLoaded(IRibbonUI ribbonUI)
        {
            m_ribbon = ribbonUI;
        }

        public void Invalidate()
        {
            if(m_ribbon != null) { 
                m_ribbon.Invalidate();
            }
        }

        /// <summary>
        /// Only Settings depends on a flag here, and syncingButton is always disabled so it shows
        /// progress without being clickable. Login and Logout stay enabled and are controlled only
        /// by visibility.
        /// </summary>
        public bool GetRibbonEnabled(IRibbonControl control)
        {
            switch (control.Id)
            {
                case "loginButton":
                    return true;
                case "logoutButton":
                    return true;
                case "syncButton":
                    return true;
                case "syncingButton":
                    return false;
                case "settingsButton":
                    return SettingsButtonEnabled;
                case "aboutButton":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// With SyncButtonEnabled false, syncButton is hidden and the disabled syncingButton is
        /// shown, and with it true the reverse. Unknown ids are hidden.
        /// </summary>
        public bool GetRibbonVisible(IRibbonControl control)
        {
            switch (control.Id)
            {
                case "loginButton":
                    return (this.LoginButtonVisible);
                case "logoutButton":
                    return (this.LogoutButtonVisible);
                case "syncButton":
                    return(this.SyncButtonEnabled);
                case "syncingButton":
                    return (!this.SyncButtonEnabled);
                case "settingsButton":
                    return true;
                case "aboutButton":
                    return true;
            }
            return false;
        }

        public event EventHandler<EventArgs<string>> OnButtonClicked;
        /// <summary>
        /// Passes the known ids on unchanged, and an unlisted id such as syncingButton reaches the
        /// default case. Exceptions thrown by subscribers are caught and shown in a message box.
        /// </summary>
        public void OnAction(IRibbonControl control)
        {
            try
            {
                switch (control.Id)
                {

                    case "loginButton":
                        OnButtonClicked(this, new EventArgs<string>("loginButton"));
                        break;
                    case "logoutButton":
                        OnButtonClicked(this, new EventArgs<string>("logoutButton"));
                        break;
                    case "syncButton":
                        OnButtonClicked(this, new EventArgs<string>("syncButton"));
                        break;
                    case "settingsButton":
                        OnButtonClicked(this, new EventArgs<string>("settingsButton"));
                        break;
                    case "aboutButton":
                        OnButtonClicked(this, new EventArgs<string>("aboutButton"));
                        break;
                    default:
                        MessageBox.Show("Unkown Control Id: " + control.Id);
                        break;
                }
            }
            catch (Exception e)
            {
                string detailedMessage = string.Format("{1}{1}Details:{1}{1}{0}", e.Message, Environment.NewLine);
                MessageBox.Show("An error occured in OnAction: " + detailedMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads an embedded text resource named by the assembly's simple name, a dot and fileName.
        /// For example, an assembly named Foo with "RibbonUI.xml" gives "Foo.RibbonUI.xml". A
        /// missing resource throws IOException, which GetCustomUI catches.
        /// </summary>
        protected internal static string ReadRessourceFile(string fileName)
        {
            Assembly curAssm = typeof(Addin).Assembly;
            Stream stream = curAssm.GetManifestResourceStream(curAssm.GetName().Name + "." + fileName);
            if (stream == null) throw new IOException("Error accessing resource Stream.");

            StreamReader textStreamReader = new StreamReader(stream);
            if (textStreamReader == null) throw new IOException("Error accessing resource File.");

            string text = textStreamReader.ReadToEnd();
            stream.Close();
            textStreamReader.Close();

            return text;
        }
    }
}
