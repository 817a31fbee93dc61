/*
 * Login dialog: the constructor lays out the fields, and each Login click asks the API object to
 * check the credentials. Only a successful check fills Username, UserId, ApiKey and ApiUrl, sets
 * Result and closes the form. Closing through Cancel or the ClientUpdateNeeded path leaves Result
 * false, so the caller should read Result, not just the dialog result, once the dialog returns.
 */
namespace Zalnenia.Views
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using Zalnenia.Exceptions;

    /// <summary>
    /// Asks for the username and password and checks them with the server. On success Result is
    /// true and the account's details are set; the password is the API key later logins send.
    /// </summary>
    public class LoginForm : Form
    {
        private API m_api;
        private TextBox m_txtUsername;
        private TextBox m_txtPassword;
        private Label m_lblMessage;

        public bool Result { get; private set; }
        public string Username { get; private set; }
        public int UserId { get; private set; }
        public string ApiKey { get; private set; }
        public string ApiUrl { get; private set; }

        /// <summary>
        /// The username may be null, for example on a first login. It then shows as an empty box,
        /// and focus starts in the username field instead of the password field.
        /// </summary>
        public LoginForm(API api, string username)
        {
            m_api = api;

            this.Text = "Zalnenia Login";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(360, 170);

            m_txtUsername = new TextBox() { Name = "m_txtUsername", Left = 100, Top = 20, Width = 240, Text = username ?? "" };
            m_txtPassword = new TextBox() { Name = "m_txtPassword", Left = 100, Top = 55, Width = 240, UseSystemPasswordChar = true };
            m_lblMessage = new Label() { Name = "m_lblMessage", Left = 20, Top = 90, Width = 320, Height = 30, ForeColor = Color.DarkRed };
            Button login = new Button() { Name = "m_btnLogin", Text = "Login", Left = 184, Top = 130, Width = 75 };
            // Cancel closes the form through its DialogResult without touching Result, so Result
            // and the account properties keep their defaults of false, null and 0.
            Button cancel = new Button() { Name = "m_btnCancel", Text = "Cancel", Left = 265, Top = 130, Width = 75, DialogResult = DialogResult.Cancel };
            // Login has no DialogResult, so a failed attempt leaves the form open with a message
            // and the user can try again. Enter also runs this handler, through AcceptButton.
            login.Click += new EventHandler(m_btnLogin_Click);

            this.Controls.Add(new Label() { Text = "Username:", Left = 20, Top = 23, Width = 80 });
            this.Controls.Add(m_txtUsername);
            this.Controls.Add(new Label() { Text = "Password:", Left = 20, Top = 58, Width = 80 });
            this.Controls.Add(m_txtPassword);
            this.Controls.Add(m_lblMessage);
            this.Controls.Add(login);
            this.Controls.Add(cancel);
            this.AcceptButton = login;
            this.CancelButton = cancel;
            this.ActiveControl = String.IsNullOrEmpty(username) ? m_txtUsername : m_txtPassword;
        }

        private void m_btnLogin_Click(object sender, EventArgs e)
        {
            string url;
            int id;
            bool invalidUsernameOrPassword;

            try
            {
                // The call returns true with the API url and user id on success. When it returns
                // false, the invalidUsernameOrPassword flag decides the message: true means the
                // credentials were rejected, and every other false result is shown as an
                // unreachable server.
                if (m_api.LoginAndFetchApiUrl(m_txtUsername.Text, m_txtPassword.Text, out url, out id, out invalidUsernameOrPassword))
                {
                    this.Result = true;
                    // Username and ApiKey are taken from the text boxes at the moment of success,
                    // so they are exactly what the server accepted.
                    this.Username = m_txtUsername.Text;
                    this.UserId = id;
                    this.ApiKey = m_txtPassword.Text;
                    this.ApiUrl = url;
                    this.Close();
                }
                else if (invalidUsernameOrPassword)
                {
                    m_lblMessage.Text = "Invalid username or password.";
                }
                else
                {
                    // The password box is not cleared, so the user can press Enter again to retry
                    // the same credentials.
                    m_lblMessage.Text = "The Zalnenia server could not be reached. Please try again later.";
                }
            }
            catch (ClientUpdateNeeded)
            {
                // MainController sees the required update on the API object and offers it.
                this.Close();
            }
        }
    }
}
