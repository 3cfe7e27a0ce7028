/*
 * Covers license files, pools, machine lists and holds through the admin HTTP API, and the license
 * traffic itself through both the anonymous HTTP licensing endpoints and the NetLicense TCP client
 * on the fixture's license port. Each test uploads its own license file with unique text and
 * builds its own pools on it with Upload and Pool, so seats taken in one test do not count against
 * another. Grab keys here are the file's text followed by its uploaded seat count, and GetFile
 * answers with the text followed by ".0". Holds on this machine are lifted again within the same
 * test so later tests can still connect.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using PriraTor.AuthorityServer.Contracts.Models;
using SolsaVan.Licensing;
using SolsaVan.Net;
using Xunit;

namespace PriraTor.AuthorityServer.Tests
{
    [Collection("Server")]
    public class LicensingTests
    {
        /// <summary>
        /// The exact message a grab gets when every seat of its pool is taken.
        /// </summary>
        private const string IN_USE = "Failed to acquire license - all are currently in use";
        private readonly ServerFixture _server;
        private readonly HttpClient _ann;

        public LicensingTests(ServerFixture server)
        {
            _server = server;
            _ann = server.Client("ann");
        }

        // Uploads a license file of unique text; returns its index and text
        private (int, string) Upload(int seats, string text = null)
        {
            // A GUID makes the text unique, so the file is not a duplicate of any other unless a
            // text is passed in.
            text = text ?? "LIC-" + Guid.NewGuid().ToString("N") + "-";
            string name = Guid.NewGuid().ToString("N") + ".lic";
            // The file name and seat count travel in the route and the text in the body; the
            // answer lists every license file, from which this one is picked by name.
            var files = ServerFixture.Read(_ann.PostAsync($"api/v1/licensing/license-files/Upload/{name}/{seats}", new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(text + "\n"))).Result);
            return ((int)files.Single(f => (string)f["fileName"] == name)["fileIndex"], text);
        }

        // Adds a pool, follows its Location, then gives it the file
        private int Pool(int file_index, int seats)
        {
            string name = Guid.NewGuid().ToString("N");
            var added = _ann.PostAsync("api/v1/licensing/license-pools", ServerFixture.Json(new { name })).Result;
            // Following the Location header of the add returns the pool just created, under the
            // same name.
            Assert.Equal(name, (string)ServerFixture.Read(_ann.GetAsync(added.Headers.Location).Result)["name"]);
            int index = (int)ServerFixture.Read(added)["poolIndex"];
            // A new pool gets its license file and seat count through a separate PUT.
            Assert.Equal(HttpStatusCode.OK, Put(index, name, file_index, seats).StatusCode);
            return index;
        }

        private HttpResponseMessage Put(int pool, string name, int file_index, int seats) =>
            _ann.PutAsync($"api/v1/licensing/license-pools/{pool}", ServerFixture.Json(new { name, licenseFileIndex = file_index, licenseCount = seats })).Result;

        /// <summary>
        /// Calls a licensing action as the fixture's client that has no user, with domain TEST and
        /// user tester; the network key is only needed for Grab.
        /// </summary>
        private JToken Http(string action, string computer, string key = null) =>
            ServerFixture.Read(_server.Client().PostAsync("api/v1/licensing/" + action, ServerFixture.Json(new
            {
                computerName = computer, domainName = "TEST", userName = "tester", connectedSince = DateTimeOffset.UtcNow, lastCheck = DateTimeOffset.UtcNow, networkKey = key
            })).Result);

        private JToken PoolData(int pool) => ServerFixture.Read(_ann.GetAsync($"api/v1/licensing/license-pools/{pool}").Result);

        [Fact]
        public void NetLicenseClientGrabsHeartbeatsGetsFileListsAndReleasesOverTcpWithAudit()
        {
            // A file with three seats under a pool of two, so both the TCP client and TCPOTHER can
            // hold a seat.
            var (file, text) = Upload(3);
            int pool = Pool(file, 2);
            Assert.Equal(HttpStatusCode.NotFound, _ann.GetAsync("api/v1/licensing/license-pools/99999").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, _ann.DeleteAsync("api/v1/licensing/license-pools/99999").Result.StatusCode);

            using (var client = new NetLicense())
            {
                Assert.True(client.Initialise("localhost", _server.LicensePort));
                // ReceivedText is passed as the failure message, so a refused grab shows the
                // server's reply.
                Assert.True(client.GrabLicense(text + "3"), client.ReceivedText);
                // The first parameter of the grab answer is this machine's name, which the TCP
                // client sends.
                Assert.Equal(Environment.MachineName, client.CommandParameters[0]);
                Assert.True(client.HeartBeat());
                Assert.True(client.GetServerInfo());
                Assert.Contains("License server port: " + _server.LicensePort, client.CommandParameters);
                Assert.True(client.GetFile());
                Assert.Equal(text + ".0", client.CommandParameters[0]);

                // An HTTP client takes the pool's second seat, so the connected list below holds
                // both clients.
                Assert.True((bool)Http("Grab", "TCPOTHER", text + "3")["ok"]);
                Assert.True(client.GetConnectedClients());
                Assert.Contains(Environment.MachineName, client.CommandParameters);
                Assert.Contains("TCPOTHER", client.CommandParameters);
                // The connected-client list comes as a flat array of five fields per client.
                Assert.Equal(0, client.CommandParameters.Length % 5);

                Assert.True(client.ReleaseLicense());
                Assert.False(client.HeartBeat());
                // After release, the TCP heartbeat fails with "Not Connected".
                Assert.Equal("Not Connected", client.ErrorDescription);
            }
            // Releasing over TCP freed only this machine's seat; TCPOTHER keeps its own.
            Assert.Equal(new[] { "TCPOTHER" }, PoolData(pool)["clients"].Select(c => (string)c["computerName"]));

            // The audit log has successful records for this machine in this pool, among them a
            // CONNECT and a DISCONNECT.
            var logs = ServerFixture.Read(_ann.GetAsync("api/v1/audit/license-request-logs").Result)
                .Where(l => (string)l["machineName"] == Environment.MachineName && (bool)l["success"] && (string)l["licensePoolName"] == (string)PoolData(pool)["name"]);
            Assert.Contains(logs, l => (string)l["action"] == "CONNECT");
            Assert.Contains(logs, l => (string)l["action"] == "DISCONNECT");
        }

        [Fact]
        public void HttpClientsGrabHeartbeatGetFileAndReleaseWithinTheSeatCount()
        {
            var (file, text) = Upload(1);
            // One file seat and one pool seat, so the second machine must wait for the first to
            // release.
            int pool = Pool(file, 1);

            Assert.True((bool)Http("Grab", "HTTPA", text + "1")["ok"]);
            var refused = Http("Grab", "HTTPB", text + "1");
            Assert.False((bool)refused["ok"]);
            Assert.Equal(IN_USE, (string)refused["errorMessage"]);

            Assert.True((bool)Http("Heartbeat", "HTTPA")["ok"]);
            Assert.Equal(text + ".0", (string)Http("GetFile", "HTTPA")["result"]["text"]);
            Assert.True((bool)Http("Release", "HTTPA")["ok"]);
            // Over HTTP, a heartbeat after release fails with "Not connected", and a second
            // release fails too.
            Assert.Equal("Not connected", (string)Http("Heartbeat", "HTTPA")["errorMessage"]);
            Assert.False((bool)Http("Release", "HTTPA")["ok"]);

            // The freed seat now goes to the machine that was refused before.
            Assert.True((bool)Http("Grab", "HTTPB", text + "1")["ok"]);
            Assert.Equal("HTTPB", (string)PoolData(pool)["clients"].Single()["computerName"]);
        }

        [Fact]
        public void HeldMachineGetsNoLicenseAndListedMachineIsServedByItsPoolOnly()
        {
            var (file, text) = Upload(4);
            // A file of four seats split into an open pool of two and a machine-list pool of one.
            int open_pool = Pool(file, 2), machine_pool = Pool(file, 1);
            foreach (var name in new[] { "LISTED1", "LISTED2" })
            {
                var added = _ann.PostAsync($"api/v1/licensing/license-pools/{machine_pool}/machines", ServerFixture.Json(new { machineName = name })).Result;
                // The Location of an added machine serves the machine's name as plain text.
                Assert.Equal(name, _ann.GetAsync(added.Headers.Location).Result.Content.ReadAsStringAsync().Result);
            }
            // The machine was added to the listed pool only, so the open pool has no entry for it.
            Assert.Equal(HttpStatusCode.NotFound, _ann.GetAsync($"api/v1/licensing/license-pools/{open_pool}/machines/listed1").Result.StatusCode);

            Assert.True((bool)Http("Grab", "LISTED1", text + "4")["ok"]);
            // LISTED2 is on the list, but its pool's single seat is taken, and it is refused
            // rather than given a seat from the open pool.
            Assert.Equal(IN_USE, (string)Http("Grab", "LISTED2", text + "4")["errorMessage"]);
            // A machine on no list is served by the open pool.
            Assert.True((bool)Http("Grab", "UNLISTED", text + "4")["ok"]);
            Assert.Equal("LISTED1", (string)PoolData(machine_pool)["clients"].Single()["computerName"]);
            Assert.Equal("UNLISTED", (string)PoolData(open_pool)["clients"].Single()["computerName"]);

            // On hold: released from its seat, refused over HTTP and TCP, listed in the status
            string me = Environment.MachineName;
            // Holds both the HTTP machine and this machine, since the TCP client presents
            // Environment.MachineName.
            foreach (var held in new[] { "UNLISTED", me })
                Assert.Equal(HttpStatusCode.NoContent, _ann.PutAsync("api/v1/licensing/on-hold/machines/" + held, ServerFixture.Json(new { machineName = held })).Result.StatusCode);
            // Putting a machine on hold released the seat it held in the open pool.
            Assert.Empty(PoolData(open_pool)["clients"]);
            Assert.False((bool)Http("Grab", "UNLISTED", text + "4")["ok"]);
            Assert.Contains("on hold", (string)Http("GetFile", "UNLISTED")["errorMessage"]);
            using (var client = new NetLicense())
            {
                client.Initialise("127.0.0.1", _server.LicensePort);
                Assert.False(client.GrabLicense(text + "4"));
            }
            var status = ServerFixture.Read(_server.Client().GetAsync("api/v1/licensing/status").Result);
            Assert.Contains(status["onHold"], e => (string)e["machineName"] == me);
            Assert.Contains(status["pools"], p => (int)p["poolIndex"] == machine_pool && (string)p["machines"][0] == "LISTED1");
            Assert.Contains(status["licenseFiles"], f => (int)f["fileIndex"] == file);

            Assert.Equal(HttpStatusCode.NoContent, _ann.DeleteAsync("api/v1/licensing/on-hold/machines/" + me).Result.StatusCode);
            // A GetFile with an empty body answers 500 Internal Server Error.
            Assert.Equal(HttpStatusCode.InternalServerError, _server.Client().PostAsync("api/v1/licensing/GetFile", new StringContent("", System.Text.Encoding.UTF8, "application/json")).Result.StatusCode);
            Assert.DoesNotContain(ServerFixture.Read(_server.Client().GetAsync("api/v1/licensing/status").Result)["onHold"], e => (string)e["machineName"] == me);
        }

        [Fact]
        public void HeldMachineTcpGetFileFailsWithTheHoldReason()
        {
            string me = Environment.MachineName;
            // Holds this machine so the TCP GetFile below is refused.
            Assert.Equal(HttpStatusCode.NoContent, _ann.PutAsync("api/v1/licensing/on-hold/machines/" + me, ServerFixture.Json(new { machineName = me })).Result.StatusCode);
            var client = new NetLicense();
            client.Initialise("localhost", _server.LicensePort);
            bool got_file = client.GetFile();
            client.Dispose();
            // The hold is lifted before any assertion, so a failing check does not leave this
            // machine held for later tests.
            Assert.Equal(HttpStatusCode.NoContent, _ann.DeleteAsync("api/v1/licensing/on-hold/machines/" + me).Result.StatusCode);

            Assert.False(got_file);
            // The error gives the machine, the hold reason and, after "until", when the hold ends.
            Assert.StartsWith($"Cannot get license for '{me}': Machine is on hold until ", client.ErrorDescription);
        }

        [Fact]
        public void TcpDatesAreWrittenAndReadAlikeInAnyCulture()
        {
            var (file, text) = Upload(1);
            Pool(file, 1);
            // Saves both cultures so the finally block can restore them for the other tests.
            var (culture, default_culture) = (CultureInfo.CurrentCulture, CultureInfo.DefaultThreadCurrentCulture);
            CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("ar-SA"); // the license server thread's too
            try
            {
                using (var client = new NetLicense())
                {
                    client.Initialise("localhost", _server.LicensePort);
                    Assert.True(client.GrabLicense(text + "1"), client.ReceivedText);
                    // The grab answer's date parameter starts with the current UTC year in
                    // Gregorian numbering followed by "/", even under ar-SA, whose default .NET
                    // calendar is not Gregorian.
                    Assert.StartsWith(DateTime.UtcNow.Year + "/", client.CommandParameters[3]);
                    Assert.True(client.ReleaseLicense());
                }
            }
            finally
            {
                (CultureInfo.CurrentCulture, CultureInfo.DefaultThreadCurrentCulture) = (culture, default_culture);
            }
        }

        [Fact]
        public void ChangedFileIsNotMissingAndAPoolMovedToAFullFileIsRefused()
        {
            var (file, _) = Upload(3);
            var (full_file, _) = Upload(3);
            // All three seats of this file go to one pool, so the file has no seat left for
            // another pool.
            Pool(full_file, 3);
            int pool = Pool(file, 2);

            string name = (string)ServerFixture.Read(_ann.GetAsync("api/v1/licensing/license-files").Result).Single(f => (int)f["fileIndex"] == file)["fileName"];
            // Overwrites the first file's contents on disk under PoolDataPath.
            File.WriteAllText(Path.Combine(_server.Settings.PoolDataPath, name), "CHANGED-" + Guid.NewGuid().ToString("N"));
            // A PUT makes the server rescan its license files, and the changed file is still
            // reported as present.
            var files = ServerFixture.Read(_ann.PutAsync("api/v1/licensing/license-files", new StringContent("")).Result);
            Assert.False((bool)files.Single(f => (int)f["fileIndex"] == file)["isMissing"]);

            // Moving the two-seat pool onto the full file is refused, and the pool keeps its old
            // file.
            Assert.Equal(HttpStatusCode.BadRequest, Put(pool, (string)PoolData(pool)["name"], full_file, 2).StatusCode);
            Assert.Equal(file, (int)PoolData(pool)["licenseFileIndex"]);
        }

        [Fact]
        public void DisconnectingAClientInNoPoolFails()
        {
            var manager = _server.Services.GetService<LicensePoolManager>();
            // DisconnectClient is private, so it is reached through reflection with a client that
            // has no pool.
            var disconnect = typeof(LicensePoolManager).GetMethod("DisconnectClient", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.False((bool)disconnect.Invoke(manager, new object[] { new ClientDetails { ComputerName = "NOPOOL", DomainName = "D", UserName = "u" } }));
        }

        [Fact]
        public void RenewMovesPoolsToTheNewFileAndDuplicateFileIsRefused()
        {
            var (old_file, _) = Upload(2);
            var (new_file, text) = Upload(5);
            int pool = Pool(old_file, 2);

            // Renewing moves every pool on the old file to the new one and removes the old file
            // from the list.
            Assert.Equal(HttpStatusCode.NoContent, _ann.PostAsync($"api/v1/licensing/license-files/{old_file}/Renew/{new_file}", new StringContent("")).Result.StatusCode);
            Assert.Equal(new_file, (int)PoolData(pool)["licenseFileIndex"]);
            Assert.DoesNotContain(ServerFixture.Read(_ann.GetAsync("api/v1/licensing/license-files").Result), f => (int)f["fileIndex"] == old_file);
            // The pool now grants seats under the new file's text and its seat count of five.
            Assert.True((bool)Http("Grab", "RENEWED", text + "5")["ok"]);

            // Uploading the new file's text again gives a file flagged as a duplicate, which a
            // pool cannot take.
            var (duplicate, _) = Upload(5, text);
            var files = ServerFixture.Read(_ann.GetAsync("api/v1/licensing/license-files").Result);
            Assert.True((bool)files.Single(f => (int)f["fileIndex"] == duplicate)["isDuplicate"]);
            Assert.Equal(HttpStatusCode.BadRequest, Put(pool, (string)PoolData(pool)["name"], duplicate, 1).StatusCode);

            Assert.Equal(HttpStatusCode.NoContent, _ann.DeleteAsync($"api/v1/licensing/license-files/{duplicate}").Result.StatusCode);
            // Deleting the duplicate clears the duplicate flag on the file it matched.
            Assert.False((bool)ServerFixture.Read(_ann.GetAsync("api/v1/licensing/license-files").Result).Single(f => (int)f["fileIndex"] == new_file)["isDuplicate"]);
        }
    }
}
