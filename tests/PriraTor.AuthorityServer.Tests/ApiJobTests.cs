/*
 * Drives the authority server's HTTP API end to end through a client signed in as ann, covering
 * locks, ID counters, config profiles, audit reports and per-user settings. All tests share one
 * running server, so each test instance adds a random suffix to its lock ids, counter names,
 * profile names, machine names and setting names. That keeps them apart from whatever other tests
 * leave behind. Requests go through Send, which blocks on the async call, and answers are checked
 * by status code or by the JSON that ServerFixture.Read returns. Within a test, each step relies
 * on the server state the steps before it left.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using SolsaVan.ConfigProfiles;
using Xunit;

namespace PriraTor.AuthorityServer.Tests
{
    /// <summary>
    /// Joining the Server collection makes xUnit share a single ServerFixture with the other
    /// classes in that collection and not run them in parallel with each other, so locks, counters
    /// and profiles persist on the server from one test to the next.
    /// </summary>
    [Collection("Server")]
    public class ApiJobTests
    {
        private readonly ServerFixture _server;
        private readonly HttpClient _ann;
        /// <summary>
        /// The first eight of the 32 hex digits of a new GUID; xUnit builds a new instance for each
        /// test, so every test gets its own suffix for the names it creates.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 8);

        public ApiJobTests(ServerFixture server)
        {
            _server = server;
            _ann = server.Client("ann");
        }

        private HttpResponseMessage Send(HttpMethod method, string url, object body = null)
        {
            // Blocks on the send; when no body is given an empty StringContent is still attached,
            // so bodiless POST, PUT and DELETE calls carry empty content rather than none.
            return _ann.SendAsync(new HttpRequestMessage(method, url) { Content = body == null ? new StringContent("") : ServerFixture.Json(body) }).Result;
        }

        /// <summary>
        /// The machine name is derived from the user, so Lock(id, "bob") asks for resource "doc"
        /// with machine "bob-pc" and length 60.
        /// </summary>
        private static object Lock(string id, string user) => new { resource = "doc", id, user, machine = user + "-pc", length = 60 };

        /// <summary>
        /// Returns the raw JSON text of the lock list, so callers check it by substring rather than
        /// by parsing it.
        /// </summary>
        private string Locks() => _ann.GetStringAsync("api/v1/locks").Result;

        /// <summary>
        /// One fixed sequence in which each status depends on the previous step: ann takes the
        /// lock, bob can neither take nor release it, and bob only gets it after ann releases it.
        /// </summary>
        [Fact]
        public void LockHeldByOneUserIsRefusedToAnotherUntilReleased()
        {
            Assert.Equal(HttpStatusCode.Created, Send(HttpMethod.Post, "api/v1/locks/lock", Lock(_id, "ann")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Post, "api/v1/locks/lock", Lock(_id, "bob")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Post, "api/v1/locks/release", Lock(_id, "bob")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/v1/locks/release", Lock(_id, "ann")).StatusCode);
            Assert.Equal(HttpStatusCode.Created, Send(HttpMethod.Post, "api/v1/locks/lock", Lock(_id, "bob")).StatusCode);
            // The listing writes the id immediately followed by the user, so this substring shows
            // that bob, not ann, now owns the lock.
            Assert.Contains($"\"id\":\"{_id}\",\"user\":\"bob\"", Locks());
        }

        [Fact]
        public void LockAllTakesAllOrNoneAndReleaseManyFreesThem()
        {
            // ann holds the "a" lock, so any request from bob that includes "a" meets a conflict.
            Send(HttpMethod.Post, "api/v1/locks/lock", Lock(_id + "a", "ann"));
            // "b" is free but "a" is held, so lock-all must fail as a whole.
            var refused = Send(HttpMethod.Post, "api/v1/locks/lock-all", new[] { Lock(_id + "b", "bob"), Lock(_id + "a", "bob") });
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            // The refusal did not leave "b" half-taken, which is what makes lock-all all-or-none.
            Assert.DoesNotContain(_id + "b", Locks());

            var many = ServerFixture.Read(Send(HttpMethod.Post, "api/v1/locks/lock-many", new[] { Lock(_id + "a", "bob"), Lock(_id + "c", "bob") }));
            // lock-many answers per lock, in request order: "a" is still ann's (false) and "c" is
            // granted (true).
            Assert.Equal(new[] { false, true }, many.Select(l => (bool)l["locked"]));

            // Both "b" and "d" are free at this point, so the same lock-all call now succeeds.
            var all = new[] { Lock(_id + "b", "bob"), Lock(_id + "d", "bob") };
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/v1/locks/lock-all", all).StatusCode);
            Assert.Contains(_id + "d", Locks());
            // The release-many status is not checked; the listing below is what shows both locks
            // were freed.
            Send(HttpMethod.Post, "api/v1/locks/release-many", all);
            Assert.DoesNotContain(_id + "b", Locks());
            Assert.DoesNotContain(_id + "d", Locks());
        }

        private JToken Increment(string name, string request_id)
        {
            // Returns the parsed answer, which carries either outputValue or errorMessage; the
            // user and machine are fixed and only the request id varies.
            return ServerFixture.Read(Send(HttpMethod.Put, "api/v1/counters/increment", new { counterName = name, user = "ann", machine = "pc", requestID = request_id }));
        }

        [Fact]
        public void IncrementGivesPrefixedPaddedValueOncePerRequestAndDay()
        {
            string name = "C" + _id;
            // With prefix "T-", padding width 4 and step 1, a value of 1 is written as "T-0001".
            Send(HttpMethod.Post, "api/v1/counters", new { counterName = name, prefix = "T-", paddingWidth = 4, step = 1 });
            Assert.Equal("T-0001", (string)Increment(name, "r1")["outputValue"]);
            // Repeating request id r1 returns the same value again instead of advancing the
            // counter.
            Assert.Equal("T-0001", (string)Increment(name, "r1")["outputValue"]);
            // A new request id advances the counter by the step, from 1 to 2.
            Assert.Equal("T-0002", (string)Increment(name, "r2")["outputValue"]);
            // An unknown counter name is reported in errorMessage of the answer body.
            Assert.Contains("No such ID counter", (string)Increment("NONE" + _id, "r1")["errorMessage"]);
        }

        [Fact]
        public void ForceResetRestartsTimedCounter()
        {
            string name = "D" + _id;
            // Creates the counter with counterType 2, no prefix and width 1, and keeps the numeric
            // id the server assigns so the timed settings can refer to it.
            int id = (int)ServerFixture.Read(Send(HttpMethod.Post, "api/v1/counters", new { counterName = name, counterType = 2, prefix = "", paddingWidth = 1, step = 1 }))["id"];
            // Attaches the timed settings to that id: original value 50, a reset date and a Weekly
            // reset period.
            Send(HttpMethod.Post, "api/v1/counters/timed", new { idCounterID = id, originalValue = 50, resetDate = new DateTime(2030, 1, 1), resetPeriod = "Weekly" });
            // Before any reset the counter still starts from 1; the original value of 50 has no
            // effect yet.
            Assert.Equal("1", (string)Increment(name, "r1")["outputValue"]);

            var reset = ServerFixture.Read(Send(HttpMethod.Post, $"api/v1/counters/timed/forcereset/{id}"));
            // The forced reset returns the updated timed record: its count is now 1 and its reset
            // date has moved on by one Weekly period, seven days.
            Assert.Equal(1, (int)reset["resetCount"]);
            Assert.Equal(new DateTime(2030, 1, 8), (DateTime)reset["resetDate"]);
            // After the reset, counting restarts from the original value: 50 plus step 1 gives
            // "51".
            Assert.Equal("51", (string)Increment(name, "r2")["outputValue"]);

            // the day's archive table exists already
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, $"api/v1/counters/timed/forcereset/{(int)reset["idCounterID"]}").StatusCode);
        }

        /// <summary>
        /// Builds a zip in memory in which every entry's content is its own path, so a served file
        /// can be checked against the path it was requested by.
        /// </summary>
        private static byte[] Zip(params string[] paths)
        {
            var stream = new MemoryStream();
            // The archive must be disposed before ToArray reads the stream, because ZipArchive
            // writes the zip's central directory on dispose; reading the bytes earlier gives an
            // incomplete archive.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var path in paths)
                {
                    var entry = zip.CreateEntry(path);
                    // Gives every entry a fixed old timestamp;
                    // ImportedFilesAreNewerThanASyncBeforeTheImport relies on it to show that
                    // imported files still count as newer than a sync taken just before the
                    // import.
                    entry.LastWriteTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using (var writer = new StreamWriter(entry.Open())) writer.Write(path);
                }
            }
            return stream.ToArray();
        }

        private void Import(string name)
        {
            // Seven entries, but the profile listing afterwards counts only four files, so three
            // of them are not taken into the profile.
            var zip = new ByteArrayContent(Zip("PriraTor.lic", "PriraTor.cfg", "Sub/a.txt", "Sub/PriraTor.lic", "Logs/x.log", "Backups/b.txt", "lock.timestamp"));
            zip.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            Assert.Equal(HttpStatusCode.OK, _ann.PostAsync("api/v1/config/profiles/" + name, zip).Result.StatusCode);
        }

        /// <summary>
        /// Asks for the files of one profile that are newer than the given time and returns them
        /// sorted, so the comparisons below do not depend on the server's ordering.
        /// </summary>
        private string[] Updates(string name, DateTime newer_than)
        {
            var answer = ServerFixture.Read(Send(HttpMethod.Post, "api/v1/config/updates", new { profileNames = new[] { name }, newerThan = newer_than }));
            return answer[0]["files"].Select(f => (string)f).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void ImportedProfileIsListedServedAndUpdatedWithoutExcludedFolders()
        {
            string name = "p" + _id, other = "q" + _id;
            Import(name);
            Import(other);

            // The profile listing is a JSON object keyed by profile name, each key holding that
            // profile's files.
            var files = ServerFixture.Read(_ann.GetAsync("api/v1/config/profiles").Result)[name];
            Assert.Equal(4, files.Count());
            // Imported files are served as static content under profiles/{name}/, and the body
            // equals the entry path that Zip wrote into it.
            Assert.Equal("Sub/a.txt", _ann.GetStringAsync($"profiles/{name}/Sub/a.txt").Result);

            string lic = Path.Combine(name, "PriraTor.lic");
            // Even with a threshold far in the future, the profile's root .lic file comes back,
            // while nothing else does.
            Assert.Equal(new[] { lic }, Updates(name, new DateTime(2099, 1, 1)));
            // Moves Sub/a.txt's time on disk past the next threshold.
            File.SetLastWriteTimeUtc(Path.Combine(_server.Settings.ConfigProfileRoot, name, "Sub", "a.txt"), new DateTime(2098, 1, 1));
            // Makes the server rescan the profiles, so it sees the changed file time before the
            // next update query.
            Send(HttpMethod.Put, "api/v1/config/profiles");
            // Now Sub/a.txt is newer than the threshold and joins the .lic file; paths use the
            // platform separator through Path.Combine.
            Assert.Equal(new[] { lic, Path.Combine(name, "Sub", "a.txt") }, Updates(name, new DateTime(2097, 1, 1)));
            // An unknown profile gets an errorMessage in its own result entry instead of failing
            // the whole request.
            Assert.Contains("does not exist", (string)ServerFixture.Read(Send(HttpMethod.Post, "api/v1/config/updates", new { profileNames = new[] { "none" + _id } }))[0]["errorMessage"]);

            // The new name travels as the JSON body; renaming onto the other imported profile's
            // name is refused with a message.
            Assert.Contains("already in use", (string)ServerFixture.Read(Send(HttpMethod.Put, "api/v1/config/profiles/" + name, other))["errorMessage"]);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/v1/config/profiles/" + name, "r" + _id).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "api/v1/config/profiles/" + other).StatusCode);
            var profiles = ServerFixture.Read(_ann.GetAsync("api/v1/config/profiles").Result);
            // After the rename and the delete, only the new name is listed; both old names are
            // gone.
            Assert.True(profiles["r" + _id] != null && profiles[name] == null && profiles[other] == null);
            // Deleting a profile that no longer exists is answered with BadRequest.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Delete, "api/v1/config/profiles/" + other).StatusCode);
        }

        [Fact]
        public void ImportedFilesAreNewerThanASyncBeforeTheImport()
        {
            // A sync time one second before the import, although every zip entry carries a much
            // older timestamp.
            var synced = DateTime.UtcNow.AddSeconds(-1);
            Import("s" + _id);
            // All four imported files count as newer than that sync time.
            Assert.Equal(4, Updates("s" + _id, synced).Length);
        }

        [Fact]
        public void MixedCaseProfileRenamesServesAndDeletesUnderItsListedName()
        {
            // Imported under a mixed-case name, the profile is then listed under the lower-case
            // form of that name.
            Import("G" + _id);
            Assert.NotNull(ServerFixture.Read(_ann.GetAsync("api/v1/config/profiles").Result)["g" + _id]);
            // Renamed through the lower-case listed name; the new name is mixed-case too and is
            // then found under its lower-case form.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/v1/config/profiles/g" + _id, "H" + _id).StatusCode);
            string file = Updates("h" + _id, new DateTime(2000, 1, 1)).Single(f => f.EndsWith("a.txt"));
            // The path returned by the update query, prefixed with profiles/, serves the renamed
            // profile's file.
            Assert.Equal("Sub/a.txt", _ann.GetStringAsync("profiles/" + file).Result);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "api/v1/config/profiles/h" + _id).StatusCode);
            Assert.Null(ServerFixture.Read(_ann.GetAsync("api/v1/config/profiles").Result)["h" + _id]);
        }

        [Fact]
        public void ProfileNamesAndZipEntriesStayInsideTheirFolders()
        {
            // Takes the manager straight from the server's services, so the name checks are tested
            // without going through HTTP.
            var manager = _server.Services.GetService<ConfigProfileManager>();
            // A real folder for a name beginning with ../ to point at, so the test can show it
            // survives.
            string outside = Path.Combine(_server.DataPath, "outside" + _id);
            Directory.CreateDirectory(outside);
            // A delete by a name beginning with ../ throws ArgumentException, and the folder is
            // still there afterwards.
            Assert.Throws<ArgumentException>(() => manager.DeleteConfigProfile("../outside" + _id));
            Assert.True(Directory.Exists(outside));
            // An import under a name beginning with ../ throws as well and creates no folder.
            Assert.Throws<ArgumentException>(() => manager.ImportConfigProfile("../imported" + _id, Zip("PriraTor.cfg")));
            Assert.False(Directory.Exists(Path.Combine(_server.DataPath, "imported" + _id)));

            Import("r" + _id);
            // Over HTTP, a rename to a name beginning with ../ is answered with BadRequest and no
            // folder appears.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Put, "api/v1/config/profiles/r" + _id, "../renamed" + _id).StatusCode);
            Assert.False(Directory.Exists(Path.Combine(_server.DataPath, "renamed" + _id)));

            // A zip entry whose path climbs out with ../ makes the import fail with BadRequest,
            // and no file is written into the temp folder.
            var zip = new ByteArrayContent(Zip("PriraTor.cfg", $"../unzipped{_id}.txt"));
            zip.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            Assert.Equal(HttpStatusCode.BadRequest, _ann.PostAsync("api/v1/config/profiles/z" + _id, zip).Result.StatusCode);
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), $"unzipped{_id}.txt")));
        }

        [Fact]
        public void AuditReportAndCsvCoverTheirDateRange()
        {
            string machine = "PC" + _id;
            var now = DateTimeOffset.UtcNow;
            // Putting the machine on hold means the GetFile call below is refused, and that
            // refusal is what gets logged.
            Send(HttpMethod.Put, "api/v1/licensing/on-hold/machines/" + machine, new { machineName = machine }); // refused whatever pools other tests leave
            // Anonymous licensing call whose answer is ignored; only the audit record it leaves
            // matters here.
            _server.Client().PostAsync("api/v1/licensing/GetFile", ServerFixture.Json(new { computerName = machine, domainName = "dom", userName = "u", connectedSince = now, lastCheck = now })).Wait();
            Send(HttpMethod.Delete, "api/v1/licensing/on-hold/machines/" + machine);

            Assert.Contains(machine, _ann.GetStringAsync("api/v1/audit/license-request-logs").Result);
            // A window from one day before now to one day after it, so the record just written
            // falls inside.
            var today = new { startDate = DateTime.UtcNow.AddDays(-1), endDate = DateTime.UtcNow.AddDays(1), take = 1000 };
            var line = ServerFixture.Read(Send(HttpMethod.Post, "api/v1/audit/license-request-logs/report", today)).First(l => (string)l["machineName"] == machine);
            // The refusal is recorded with type ONHOLD.
            Assert.Equal("ONHOLD", (string)line["type"]);
            var past = new { startDate = new DateTime(2000, 1, 1), endDate = new DateTime(2000, 2, 1), take = 1000 };
            // A window long in the past leaves the machine out of the report.
            Assert.DoesNotContain(machine, Send(HttpMethod.Post, "api/v1/audit/license-request-logs/report", past).Content.ReadAsStringAsync().Result);
            Assert.Contains(machine, Send(HttpMethod.Post, "api/v1/audit/statistics", today).Content.ReadAsStringAsync().Result);

            // statistics count the records of the range only
            string file = machine + ".lic", insert = "INSERT INTO LicenseRequestLog (Action, Message, DomainName, MachineName, UserName, LicenseFileName, LicensePoolName, Success, Created) VALUES ";
            // Two CONNECT records for a license file name that only this test uses: a failed one
            // ten days old with message 'old', and a successful one stamped now with an empty
            // message.
            _server.Sql(insert + $"('CONNECT', 'old', 'd', 'OLD', 'old', '{file}', 'p', 0, '{DateTime.UtcNow.AddDays(-10):yyyy-MM-dd HH:mm:ss}'), ('CONNECT', '', 'd', 'NEW', 'new', '{file}', 'p', 1, CURRENT_TIMESTAMP)", "Audit.db");
            var statistics = ServerFixture.Read(Send(HttpMethod.Post, "api/v1/audit/statistics", today))["licenseLogReports"].Single(r => (string)r["licenseFileName"] == file);
            // Only the recent record falls inside the window: 1 attempt, 0 failures, 1 machine, 1
            // user, and an empty top message, which gives the trailing space; the old record's
            // 'old' message would have shown otherwise.
            Assert.Equal("1 0 1 1 ", $"{statistics["totalConnectionAttempts"]} {statistics["failures"]} {statistics["totalMachines"]} {statistics["totalUsers"]} {statistics["topMessage"]}");

            // The CSV report takes its date range as yyyy-MM-dd query parameters.
            string csv(string start, string end) => _ann.GetStringAsync($"api/v1/audit/report/csv?startDate={start}&endDate={end}&take=1000").Result;
            // The CSV report is refused with Unauthorized when asked for by the fixture's client
            // that has no user.
            Assert.Equal(HttpStatusCode.Unauthorized, _server.Client().GetAsync("api/v1/audit/report/csv?startDate=2000-01-01&endDate=2100-01-01&take=10").Result.StatusCode);
            // The hold refusal appears as a CSV line that starts with ONHOLD and has the machine,
            // domain and user columns after it.
            Assert.Contains($"ONHOLD,,No License,0,0,{machine},dom,u,", csv(DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd"), DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-dd")));
            Assert.DoesNotContain(machine, csv("2000-01-01", "2000-02-01"));

            Directory.CreateDirectory(_server.Settings.LogFolderPath); // the server's file log makes it
            // The status reports the audit database's file size, which is above zero once records
            // exist.
            Assert.True((long)ServerFixture.Read(_ann.GetAsync("api/v1/audit/status").Result)["auditDatabaseFileSize"] > 0);
        }

        [Fact]
        public void UserSettingsRoundTripForTheSignedInUserOnly()
        {
            var bob = _server.Client("bob");
            string theme = "theme" + _id, other = "a" + _id;
            // Writing the same setting name twice for ann replaces the value: the listing below
            // shows only "light".
            Send(HttpMethod.Post, "api/v1/usersettings", new { username = "ann", name = theme, value = "dark" });
            // The answer carries the setting's id, which is used later to delete it.
            var set = ServerFixture.Read(Send(HttpMethod.Post, "api/v1/usersettings", new { username = "ann", name = theme, value = "light" }));
            // The bulk call sets one value on several names for bob and answers with the literal
            // text true.
            Assert.Equal("true", bob.PostAsync("api/v1/usersettings/Settings", ServerFixture.Json(new { username = "bob", names = new[] { other, theme }, value = "1" })).Result.Content.ReadAsStringAsync().Result);

            // Keeps only this test's settings, by the _id suffix, and joins them as name=value
            // pairs with ';' in the order the server returns them.
            string Settings(HttpClient client, string user) =>
                string.Join(";", ServerFixture.Read(client.GetAsync("api/v1/usersettings/" + user).Result).Where(s => ((string)s["name"]).EndsWith(_id)).Select(s => $"{s["name"]}={s["value"]}"));
            Assert.Equal($"{theme}=light", Settings(_ann, "ann"));
            Assert.Equal($"{other}=1;{theme}=1", Settings(bob, "bob"));

            // another user's settings are not read, written or deleted
            Assert.Equal(HttpStatusCode.Forbidden, _ann.GetAsync("api/v1/usersettings/bob").Result.StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Post, "api/v1/usersettings", new { username = "bob", name = theme, value = "ann" }).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Post, "api/v1/usersettings/Settings", new { username = "bob", names = new[] { theme }, value = "ann" }).StatusCode);
            var bobs = ServerFixture.Read(bob.GetAsync("api/v1/usersettings/bob").Result).First(s => (string)s["name"] == theme);
            // Deleting another user's setting by its id answers NotFound, and the listing below
            // shows bob's settings unchanged.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Delete, "api/v1/usersettings/" + bobs["id"]).StatusCode);
            Assert.Equal($"{other}=1;{theme}=1", Settings(bob, "bob"));

            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Delete, "api/v1/usersettings/" + set["id"]).StatusCode);
            // A second delete of the same id answers NotFound, since the setting is already gone.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Delete, "api/v1/usersettings/" + set["id"]).StatusCode);
            Assert.Equal("", Settings(_ann, "ann"));
        }
    }
}
