/*
 * Builds a fixed About dialog from two sources: the shared StateContainer instance and the API
 * object the caller passes in. Everything is read once, when the form is constructed.
 */
namespace Zalnenia.Views
{
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Version, account, device, server and the states of the server connection and the remote
    /// control channel.
    /// </summary>
    public class About : Form
    {
        public About(API api)
        {
            // The text is put together only here, so a connection state that changes while the
            // dialog is open is not shown until the dialog is opened again.
            StateContainer state = StateContainer.Instance;

            this.Text = "About Zalnenia";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(440, 230);

            Label details = new Label();
            details.Name = "m_lblDetails";
            details.Location = new Point(12, 12);
            details.Size = new Size(416, 170);
            // A null username shows "(not logged in)", and a null connection or channel state
            // shows "UNKNOWN". DeviceName and api.Url are concatenated as they are, and C# turns a
            // null there into an empty string.
            details.Text = "Zalnenia Outlook Connector " + API.Version + "\n\n"
                + "Account: " + (state.Username ?? "(not logged in)") + "\n"
                + "Device: " + state.DeviceName + "\n"
                + "Server: " + api.Url + "\n"
                + "Server connection: " + (state.ZalneniaConnectionState ?? "UNKNOWN") + "\n"
                + "Remote control channel: " + (state.RemoteControlChannelState ?? "UNKNOWN");

            Button ok = new Button();
            ok.Name = "m_btnOk";
            ok.Text = "OK";
            ok.Location = new Point(353, 195);
            // Clicking OK closes a modal dialog with DialogResult.OK. Setting AcceptButton below
            // lets Enter do the same.
            ok.DialogResult = DialogResult.OK;

            this.Controls.Add(details);
            this.Controls.Add(ok);
            this.AcceptButton = ok;
        }
    }
}
