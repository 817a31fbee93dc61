using Xunit;
using Zalnenia.Exceptions;

namespace Zalnenia.Tests
{
    public class ApiTests
    {
        [Fact]
        public void LoginAcceptsTheSeededAccountAndReportsAWrongPassword()
        {
            TestState.Reset();
            using (StandInServer server = new StandInServer())
            {
                string url;
                int id;
                bool invalid;

                // A wrong password makes login return false and sets invalid, which tells a
                // refused login apart from other failures.
                Assert.False(new API().LoginAndFetchApiUrl("demo@example.com", "wrong", out url, out id, out invalid));
                Assert.True(invalid);

                API api = new API();
                Assert.True(api.LoginAndFetchApiUrl("demo@example.com", "demo-password", out url, out id, out invalid));
                Assert.False(invalid);
                Assert.Equal(1, id);
                Assert.Equal(server.Url, url);
                Assert.True(api.IsAuthenticated());
                Assert.Null(api.UpdateAvailableUrl);
            }
        }

        [Fact]
        public void AClientBelowTheMinimumVersionMustUpdate()
        {
            TestState.Reset();
            // The command-line overrides raise both min_version and latest_version to 2.0.0. The
            // client's version is below that, so login throws instead of returning.
            using (StandInServer server = new StandInServer("--min_version", "2.0.0", "--latest_version", "2.0.0"))
            {
                API api = new API();
                string url;
                int id;
                bool invalid;

                ClientUpdateNeeded e = Assert.Throws<ClientUpdateNeeded>(() => api.LoginAndFetchApiUrl("demo@example.com", "demo-password", out url, out id, out invalid));
                // The update URL is carried by the exception and also kept on the API. The API
                // stays unauthenticated afterwards.
                Assert.Equal("http://127.0.0.1/update", e.Url);
                Assert.True(api.UpdateRequired);
                Assert.Equal("http://127.0.0.1/update", api.UpdateAvailableUrl);
                Assert.False(api.IsAuthenticated());
            }
        }

        [Fact]
        public void PreflightForAnUnknownIdAsksForProvisioning()
        {
            TestState.Reset();
            using (StandInServer server = new StandInServer())
            {
                API api = new API();
                string url;
                int id;
                bool invalid;
                Assert.True(api.LoginAndFetchApiUrl("demo@example.com", "demo-password", out url, out id, out invalid));

                // Nothing was provisioned under id 999, so each preflight throws its own
                // provisioning exception instead of returning a plan.
                Assert.Throws<CalendarProvisioningNeededException>(() => api.SyncPreflight(999, System.DateTime.Now, System.DateTime.Now.AddDays(7), new System.Collections.Generic.List<System.Collections.Generic.List<string>>()));
                Assert.Throws<AddressBookProvisioningNeededException>(() => api.AddressBookSyncPreflight(999, "a", "c", new System.Collections.Generic.List<System.Collections.Generic.List<string>>()));
            }

            // A form post to a server that is gone answers null as the other requests do.
            Assert.Null(new API().CreateAddressBook("Contacts", "guid", "folder-contacts"));
        }
    }
}
