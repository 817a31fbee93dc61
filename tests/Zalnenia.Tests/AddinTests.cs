using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Zalnenia.Views;

namespace Zalnenia.Tests
{
    public class AddinTests
    {
        [Fact]
        public void StartWithoutAnAccountOffersOnlyLogin()
        {
            TestState.Reset();
            using (StandInServer server = new StandInServer())
            using (RunningAddin outlook = new RunningAddin())
            {
                // Start-up can finish after the add-in object exists, so the login button is
                // polled for; the other checks then run once.
                Assert.True(StandInServer.WaitFor(() => outlook.Visible("loginButton")));
                Assert.False(outlook.Visible("logoutButton"));
                Assert.False(outlook.Visible("syncButton"));
                Assert.False(outlook.Ui.Invoke(() => outlook.Host.IsRibbonButtonEnabled("settingsButton")));
                // With no account, only Login, Settings and About are visible in the menu, in that
                // order.
                Assert.Equal(new[] { "Login", "Settings", "About" }, outlook.Ui.Invoke(() => outlook.Host.MenuItems().Where(b => b.Visible).Select(b => b.Caption).ToArray()));
            }
        }

        [Fact]
        public void AboutShowsTheVersionAndTheConnectionStates()
        {
            TestState.Reset();
            using (StandInServer server = new StandInServer())
            using (RunningAddin outlook = new RunningAddin())
            {
                // The connection states are set straight on the singleton rather than produced by
                // connecting, so the dialog text is known in advance.
                StateContainer.Instance.ZalneniaConnectionState = "CONNECTED";
                StateContainer.Instance.RemoteControlChannelState = "Disconnected";

                // BeginInvoke does not wait for the click to finish, so the test thread is free to
                // wait for the About form while it is open.
                outlook.Ui.BeginInvoke(() => outlook.Host.ClickMenuItem("About"));
                About about = outlook.WaitForForm<About>();
                string text = outlook.Ui.Invoke(() => RunningAddin.Find(about, "m_lblDetails").Text);
                Assert.Contains(API.Version, text);
                Assert.Contains("Server connection: CONNECTED", text);
                Assert.Contains("Remote control channel: Disconnected", text);
                Assert.Contains("Server: " + server.Url, text);
            }
        }

        [Fact]
        public void ShutdownRemovesTheMenu()
        {
            TestState.Reset();
            using (StandInServer server = new StandInServer())
            using (RunningAddin outlook = new RunningAddin())
            {
                Assert.NotNull(outlook.Ui.Invoke(() => outlook.Host.MenuBar.FindControl(NetOffice.OfficeApi.Enums.MsoControlType.msoControlPopup, null, "zalnenia_menu")));

                outlook.Ui.Invoke(() => outlook.Host.Shutdown());

                Assert.Null(outlook.Ui.Invoke(() => outlook.Host.MenuBar.FindControl(NetOffice.OfficeApi.Enums.MsoControlType.msoControlPopup, null, "zalnenia_menu")));
                // m_state is private and is read by reflection, so renaming that field breaks this
                // assertion.
                Assert.Equal("STOPPED", (string)typeof(Zalnenia.Controllers.MainController).GetField("m_state", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(outlook.Controller));
            }
        }
    }
}
