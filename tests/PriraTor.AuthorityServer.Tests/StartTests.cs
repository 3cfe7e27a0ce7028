/*
 * HTTP-level tests against the shared server. They check that the public info and licensing status
 * routes answer, that stored counters and the migration number survive a restart, that a login
 * token opens protected routes while Admin-only routes refuse a User, and that login fails for a
 * wrong password or an unknown user.
 */
using System.Net;
using Xunit;

namespace PriraTor.AuthorityServer.Tests
{
    [Collection("Server")]
    public class StartTests
    {
        private readonly ServerFixture _server;

        public StartTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void ServerInfoAndLicensingStatusAnswer()
        {
            // No token is sent, so both routes must answer an anonymous caller with JSON that Read
            // can parse.
            var client = _server.Client();
            var info = ServerFixture.Read(client.GetAsync("api/v1/server/info").Result);
            Assert.False(string.IsNullOrEmpty((string)info["serverName"]));
            Assert.False(string.IsNullOrEmpty((string)info["version"]));

            var status = ServerFixture.Read(client.GetAsync("api/v1/licensing/status").Result);
            // The licensing status embeds the same server name that the info route reports.
            Assert.Equal((string)info["serverName"], (string)status["server"]["serverName"]);
            Assert.NotNull(status["pools"]);
        }

        [Fact]
        public void RestartKeepsStoredDataAndMigrationNumber()
        {
            var client = _server.Client("ann");
            var added = client.PostAsync("api/v1/counters", ServerFixture.Json(new { counterName = "KEEP", prefix = "K", paddingWidth = 3, step = 1 })).Result;
            Assert.Equal(HttpStatusCode.OK, added.StatusCode);

            // Rebuilds the host and a new ServerSettings from the same data folder, so the counter
            // can only be found again if it was stored on disk.
            _server.Restart();

            // Settings is the instance created by the restart, so this value comes from the
            // reloaded configuration.
            Assert.Equal(1122, _server.Settings.MigrationNumber);
            var counters = _server.Client("ann").GetAsync("api/v1/counters").Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("KEEP", counters);
        }
    }

    [Collection("Server")]
    public class SignInTests
    {
        private readonly ServerFixture _server;

        public SignInTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void TokenOpensAuthorizeRoutesAndRolesAreChecked()
        {
            Assert.Equal(HttpStatusCode.OK, _server.Client("ann").GetAsync("api/v1/locks").Result.StatusCode);
            // The same route answers 401 when no token is sent.
            Assert.Equal(HttpStatusCode.Unauthorized, _server.Client().GetAsync("api/v1/locks").Result.StatusCode);

            // A User-role token is enough for the license file list.
            Assert.Equal(HttpStatusCode.OK, _server.Client("bob").GetAsync("api/v1/licensing/license-files").Result.StatusCode);

            // Admin only
            var counter = ServerFixture.Json(new { counterName = "ROLES", prefix = "", paddingWidth = 1, step = 1 });
            Assert.Equal(HttpStatusCode.Forbidden, _server.Client("bob").PostAsync("api/v1/counters", counter).Result.StatusCode);
            // The role check answers 403 even though the body is empty.
            Assert.Equal(HttpStatusCode.Forbidden, _server.Client("bob").PutAsync("api/v1/counters/timed", ServerFixture.Json(new { })).Result.StatusCode);
            Assert.Equal(HttpStatusCode.OK, _server.Client("ann").PostAsync("api/v1/counters", counter).Result.StatusCode);
        }

        [Fact]
        public void WrongPasswordOrUnknownUserIsRefused()
        {
            var client = _server.Client();
            // A wrong password and an unknown name both produce the same 401.
            Assert.Equal(HttpStatusCode.Unauthorized, client.PostAsync("api/v1/users/login", ServerFixture.Json(new { username = "ann", password = "wrong" })).Result.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, client.PostAsync("api/v1/users/login", ServerFixture.Json(new { username = "nobody", password = ServerFixture.PASSWORD })).Result.StatusCode);
        }
    }
}
