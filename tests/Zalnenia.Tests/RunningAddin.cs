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
        /// <summary>
        /// One UI thread for the whole test run, as Outlook has one: under Mono the Windows Forms
        /// synchronization context posts to the first thread that used it.
        /// </summary>
        public static readonly UiThread SharedUi = new UiThread();

        public UiThread Ui { get { return SharedUi; } }
        public Host Host { get; private set; }
        public Addin Addin { get; private set; }
        public string MailboxPath { get; private set; }

        public RunningAddin(string mailboxPath = null)
        {
            MailboxPath = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "mailbox.json");
            File.Copy(mailboxPath ?? Path.Combine(StandInServer.RepoRoot(), "stubs", "Outlook", "mailbox.sample.json"), MailboxPath, true);
            // An upload still running for an earlier test would make a StateContainer before
            // the new controller sets the profile name.
            Log.Api = null;
            StandInServer.WaitFor(() => (int)typeof(Log).GetField("s_uploading", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null) == 0);
            TestState.SetStatic(typeof(ControlChannelService), "s_pusher", null);
            TestState.SetStatic(typeof(StateContainer), "_current", null);
            TestState.SetStatic(typeof(StateContainer), "_profileName", null);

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

        /// <summary>Waits for a message box, presses its button and returns its caption and text.</summary>
        public string AnswerMessageBox(string buttonText, int seconds = 30)
        {
            Form box = WaitForForm<Form>(f => f.GetType().Name.Contains("MessageBox"), seconds);
            return Ui.Invoke(() =>
            {
                // Mono's message box draws its text itself and keeps it in a field.
                System.Reflection.FieldInfo message = box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                string text = box.Text + ": " + (message == null ? "" : message.GetValue(box));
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
