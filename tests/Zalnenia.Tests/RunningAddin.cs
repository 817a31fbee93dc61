using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OutlookStandIn;
using Zalnenia.Controllers;
using Zalnenia.Services;

namespace Zalnenia.Tests
{
    /// <summary>
    /// The add-in started by the Outlook stand-in's Host on a UI thread with a copy of a mailbox
    /// file, as Outlook starts it, plus the means to answer the dialogs it opens.
    /// </summary>
    sealed class RunningAddin : IDisposable
    {
        // One UI thread for the whole run: under Mono every WindowsFormsSynchronizationContext
        // posts through one control made on the first UI thread, so a later thread never gets them.
        static readonly Lazy<UiThread> s_ui = new Lazy<UiThread>(() => new UiThread());

        public UiThread Ui { get; private set; }
        public Host Host { get; private set; }
        public Addin Addin { get; private set; }
        public string MailboxPath { get; private set; }

        public RunningAddin(string mailboxPath = null)
        {
            MailboxPath = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "mailbox.json");
            File.Copy(mailboxPath ?? Path.Combine(StandInServer.RepoRoot(), "stubs", "Outlook", "mailbox.sample.json"), MailboxPath, true);
            TestState.SetStatic(typeof(ControlChannelService), "s_pusher", null);
            TestState.SetStatic(typeof(StateContainer), "_current", null);
            TestState.SetStatic(typeof(StateContainer), "_profileName", null);

            Ui = s_ui.Value;
            Addin = new Addin();
            Host = Ui.Invoke(() => new Host(NetOffice.OutlookApi.Application.Load(MailboxPath), Addin));
            Ui.Invoke(() => Host.Start());
        }

        internal MainController Controller
        {
            get { return (MainController)typeof(Addin).GetField("m_mainController", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Addin); }
        }

        /// <summary>Clicks a ribbon button without waiting, as it may open a modal dialog.</summary>
        public void Click(string ribbonButtonId)
        {
            Ui.BeginInvoke(() => Host.ClickRibbonButton(ribbonButtonId));
        }

        public bool Visible(string ribbonButtonId)
        {
            return Ui.Invoke(() => Host.IsRibbonButtonVisible(ribbonButtonId));
        }

        /// <summary>Waits for an open form that matches and returns it.</summary>
        public T WaitForForm<T>(Func<T, bool> match = null, int seconds = 30) where T : Form
        {
            T found = null;
            if (!StandInServer.WaitFor(() => (found = Ui.Invoke(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f))))) != null, seconds))
            {
                throw new TimeoutException("no open " + typeof(T).Name);
            }
            return found;
        }

        /// <summary>Waits for a message box (any form with the text) and presses its button.</summary>
        public string AnswerMessageBox(string buttonText, int seconds = 30)
        {
            Form box = WaitForForm<Form>(f => f.GetType().Name.Contains("MessageBox"), seconds);
            return Ui.Invoke(() =>
            {
                string text = string.Join(" ", Descendants(box).Select(c => c.Text));
                Descendants(box).OfType<Button>().First(b => b.Text.Replace("&", "") == buttonText).PerformClick();
                return text;
            });
        }

        public void SetText(Form form, string controlName, string text)
        {
            Ui.Invoke(() => { Find(form, controlName).Text = text; });
        }

        public void PressButton(Form form, string controlName)
        {
            Ui.BeginInvoke(() => ((Button)Find(form, controlName)).PerformClick());
        }

        public static Control Find(Control parent, string name)
        {
            return Descendants(parent).First(c => c.Name == name);
        }

        public static System.Collections.Generic.IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandChild in Descendants(child))
                {
                    yield return grandChild;
                }
            }
        }

        public void Dispose()
        {
            Ui.Invoke(() =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    form.Close();
                }
            });
            Ui.Invoke(() => Host.Shutdown());
        }
    }
}
