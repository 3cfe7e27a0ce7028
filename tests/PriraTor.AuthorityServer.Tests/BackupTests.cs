/*
 * Exercises backup definitions over HTTP: creating them with items and an optional daily schedule,
 * running them into zip files in a folder named after the backup, restoring from a run or from an
 * uploaded zip, and scheduling jobs on the static BackupService._scheduler. Every restore first
 * writes a snapshot zip into BackupRestorations; a restore goes ahead only when that snapshot can
 * be taken. Snapshot and run zip names carry the time to the second, so tests sleep a little over
 * a second between calls that would otherwise produce the same name. Each test uses its own backup
 * name, but all of them share the fixture's data folders.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using PriraTor.AuthorityServer.Services;
using Quartz;
using Quartz.Impl.Matchers;
using SolsaVan.Settings;
using Xunit;

namespace PriraTor.AuthorityServer.Tests
{
    [Collection("Server")]
    public class BackupTests
    {
        private readonly ServerFixture _server;
        private readonly HttpClient _client;

        public BackupTests(ServerFixture server)
        {
            _server = server;
            _client = server.Client("ann");
        }

        /// <summary>
        /// Posts a backup of AllItems stored in a folder under DataPath named after the backup; a
        /// null schedule means no schedule and run_limit defaults to 0. Asserts OK and returns the
        /// created backup, including its id.
        /// </summary>
        private JToken Create(string name, object schedule = null, int run_limit = 0)
        {
            var response = _client.PostAsync("api/v1/backups", ServerFixture.Json(new { name, location = Path.Combine(_server.DataPath, name), items = new[] { "AllItems" }, schedule, runLimit = run_limit })).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return ServerFixture.Read(response);
        }

        /// <summary>
        /// The run log of one backup, one entry per run, each giving the zip's file name and the id
        /// a restore refers to.
        /// </summary>
        private JArray Runs(string id) => (JArray)ServerFixture.Read(_client.GetAsync($"api/v1/backups/{id}/logs").Result);

        // A config profile file holding "before"; returns its path
        private string ProfileFile(string profile)
        {
            // Placed under ConfigProfileRoot so that an AllItems backup includes it, as the Config
            // Profiles entry checked in the archive shows.
            string profile_file = Path.Combine(_server.Settings.ConfigProfileRoot, profile, "profile.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(profile_file));
            File.WriteAllText(profile_file, "before");
            return profile_file;
        }

        [Fact]
        public void RunZipsAllItemsAndRestoresFromRunAndFromUpload()
        {
            string profile_file = ProfileFile("BackupTest");
            string id = (string)Create("BackupAll")["id"];

            var run = _client.PostAsync($"api/v1/backups/{id}/run", null).Result;
            Assert.Equal(HttpStatusCode.OK, run.StatusCode);
            var listed = Runs(id).Single();
            // The run's zip lies in the backup's location folder under the file name given by its
            // log entry.
            string zip = Path.Combine(_server.DataPath, "BackupAll", (string)listed["fileName"]);
            using (var archive = ZipFile.OpenRead(zip))
            {
                // Entry names are normalised to forward slashes before comparing, so the check
                // holds for either separator.
                var names = archive.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
                Assert.Contains("Authority.cfg", names);
                Assert.Contains("Authority.db", names);
                Assert.Contains("Config Profiles/BackupTest/profile.txt", names);
            }

            File.WriteAllText(profile_file, "after");
            // Restoring by the run's log id, with true in the route, brings the file back to the
            // "before" text the zip holds.
            Assert.Equal(HttpStatusCode.OK, _client.PostAsync($"api/v1/backups/restore/{listed["id"]}/true", null).Result.StatusCode);
            Assert.Equal("before", File.ReadAllText(profile_file));
            // The restore left a snapshot zip of the previous data in BackupRestorations.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(_server.DataPath, "BackupRestorations"), "*.zip"));

            File.WriteAllText(profile_file, "after");
            Thread.Sleep(1100); // each restore's snapshot zip is named to the second
            // The same bytes uploaded as a zip restore the file just as the restore from a run
            // did.
            var upload = _client.PostAsync("api/v1/backups/restore/upload/upload.zip", new ByteArrayContent(File.ReadAllBytes(zip))).Result;
            Assert.Equal(HttpStatusCode.OK, upload.StatusCode);
            Assert.Equal("before", File.ReadAllText(profile_file));
        }

        [Fact]
        public void FirstUploadRestoreSnapshotsTheDataBeforeIt()
        {
            string id = (string)Create("BackupUpload")["id"];
            Assert.Equal(HttpStatusCode.OK, _client.PostAsync($"api/v1/backups/{id}/run", null).Result.StatusCode);
            string zip = Path.Combine(_server.DataPath, "BackupUpload", (string)Runs(id).Single()["fileName"]);
            string restorations = Path.Combine(_server.DataPath, "BackupRestorations");
            // Clears earlier snapshots so that exactly one zip, the one made by this upload, is
            // found below.
            if (Directory.Exists(restorations))
                Directory.Delete(restorations, true);

            Assert.Equal(HttpStatusCode.OK, _client.PostAsync("api/v1/backups/restore/upload/mine.zip", new ByteArrayContent(File.ReadAllBytes(zip))).Result.StatusCode);
            // The snapshot is named with a " Restore.zip" ending and holds Authority.cfg from
            // before the restore.
            using (var snapshot = ZipFile.OpenRead(Directory.GetFiles(restorations, "* Restore.zip").Single()))
                Assert.Contains(snapshot.Entries, e => e.FullName == "Authority.cfg");
        }

        [Fact]
        public void RestoreWithoutItsSnapshotIsRefusedAndRunWithoutItsZipFails()
        {
            string profile_file = ProfileFile("BackupRefused");
            string id = (string)Create("BackupRefused")["id"];
            Assert.Equal(HttpStatusCode.OK, _client.PostAsync($"api/v1/backups/{id}/run", null).Result.StatusCode);

            // a snapshot item is missing: the restore does not go ahead
            File.WriteAllText(profile_file, "after");
            // Without the certificate folder, the snapshot that precedes the restore cannot be
            // taken.
            Directory.Delete(ServerSettings.CertificateFolderPath, true);
            try
            {
                var restore = _client.PostAsync($"api/v1/backups/restore/{Runs(id).Single()["id"]}/true", null).Result;
                Assert.Equal(HttpStatusCode.BadRequest, restore.StatusCode);
                Assert.Contains("does not exist", restore.Content.ReadAsStringAsync().Result);
                // The refused restore left the changed file untouched, so nothing is replaced when
                // the snapshot fails.
                Assert.Equal("after", File.ReadAllText(profile_file));
            }
            finally
            {
                // Recreated in finally so that later tests find the certificate folder even when
                // an assertion above fails.
                Directory.CreateDirectory(ServerSettings.CertificateFolderPath);
                Thread.Sleep(1100); // each restore's snapshot zip is named to the second
            }

            // the zip's name is taken
            for (int i = 0; i < 5; i++)
                File.WriteAllText(Path.Combine(_server.DataPath, "BackupRefused", DateTime.Now.AddSeconds(i).ToString("yyyy-MM-dd HH-mm-ss") + " BackupRefused.zip"), "");
            // Zips with the run's timestamped names already exist for the next five seconds, so
            // the run finds its name taken and fails.
            Assert.Equal(HttpStatusCode.BadRequest, _client.PostAsync($"api/v1/backups/{id}/run", null).Result.StatusCode);
            // The failed run is recorded on the backup as unsuccessful.
            Assert.False((bool)ServerFixture.Read(_client.GetAsync($"api/v1/backups/{id}").Result)["lastRunSuccessful"]);
        }

        /// <summary>
        /// Finds the scheduler jobs in the Backups group whose names contain the backup's id.
        /// </summary>
        private static JobKey[] Jobs(string id) => BackupService._scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals("Backups")).Result.Where(k => k.Name.Contains(id)).ToArray();

        /// <summary>
        /// A daily schedule whose time is written as hh:mm:ss.
        /// </summary>
        private static object Daily(TimeSpan time) => new { daily = new { time = time.ToString(@"hh\:mm\:ss") } };

        [Fact]
        public void DailyScheduleSetsNextRunAndItsJobRunsWithinRunLimit()
        {
            // Half past the hour one hour ago: at 14:10 this is 13:30, already past, so the next
            // run is 13:30 tomorrow; at 00:10 the hour wraps to 23 and 23:30 is still ahead today.
            var time = new TimeSpan(DateTime.Now.AddHours(-1).Hour, 30, 0);
            var created = Create("BackupDaily", Daily(time), 1);
            // Today when the time is still to come, otherwise tomorrow, plus the time of day.
            var expected = DateTime.Today.AddDays(time > DateTime.Now.TimeOfDay ? 0 : 1) + time;
            Assert.Equal(new DateTimeOffset(expected), (DateTimeOffset)created["nextRun"]);

            string id = (string)created["id"];
            // Fires the backup's scheduled job at once instead of waiting for its time.
            BackupService._scheduler.TriggerJob(Jobs(id).Single()).Wait();
            // Polls every 100 ms, up to five seconds in all, until the job's run shows in the log.
            for (int i = 0; i < 50 && Runs(id).Count == 0; i++) Thread.Sleep(100);
            Assert.Single(Runs(id));

            Thread.Sleep(1100); // the zip name holds the time to the second
            Assert.Equal(HttpStatusCode.OK, _client.PostAsync($"api/v1/backups/{id}/run", null).Result.StatusCode);
            // With a run limit of 1, the manual run still leaves a single log entry and a single
            // zip in the folder.
            Assert.Single(Runs(id));
            Assert.Single(Directory.GetFiles(Path.Combine(_server.DataPath, "BackupDaily")));

            var edit = new { id, name = "BackupDaily", location = Path.Combine(_server.DataPath, "BackupDaily"), items = new[] { "AllItems" }, schedule = Daily(time.Add(TimeSpan.FromMinutes(10))) };
            Assert.Equal(HttpStatusCode.OK, _client.PutAsync($"api/v1/backups/{id}", ServerFixture.Json(edit)).Result.StatusCode);
            var trigger = BackupService._scheduler.GetTriggersOfJob(Jobs(id).Single()).Result.Single();
            // Moving the daily time ten minutes later moves the job's trigger start by the same
            // ten minutes.
            Assert.Equal(new DateTimeOffset(expected.AddMinutes(10)), trigger.StartTimeUtc);
            _client.DeleteAsync($"api/v1/backups/{id}").Wait();
            // Deleting the backup also removes its scheduled job.
            Assert.Empty(Jobs(id));
        }

        [Fact]
        public void NamesAreUniqueFailedRunsShowAndDeletedBackupsAreNotListed()
        {
            string id = (string)Create("BackupGone")["id"];
            // The same name with spaces around it is still refused as a duplicate.
            var again = _client.PostAsync("api/v1/backups", ServerFixture.Json(new { name = " BackupGone ", items = new[] { "AllItems" } })).Result;
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);

            Assert.Equal(HttpStatusCode.OK, _client.PostAsync($"api/v1/backups/{id}/run", null).Result.StatusCode);
            // Rewrites the stored configuration so the backup points at a file that does not
            // exist.
            _server.Sql($"UPDATE Backups SET ConfigurationJSON = '[{{\"Type\":\"File\",\"Path\":\"/nowhere/x.db\",\"Name\":\"x.db\"}}]' WHERE ID = '{id}'", "Backups.db");
            // Gives the next run a zip name different from the first run's, which was named to the
            // second.
            Thread.Sleep(1100);
            // Running with the missing file fails with BadRequest, and the backup is then marked
            // unsuccessful.
            Assert.Equal(HttpStatusCode.BadRequest, _client.PostAsync($"api/v1/backups/{id}/run", null).Result.StatusCode);
            Assert.False((bool)ServerFixture.Read(_client.GetAsync($"api/v1/backups/{id}").Result)["lastRunSuccessful"]);

            Assert.Equal(HttpStatusCode.OK, _client.DeleteAsync($"api/v1/backups/{id}").Result.StatusCode);
            Assert.DoesNotContain("BackupGone", _client.GetAsync("api/v1/backups").Result.Content.ReadAsStringAsync().Result);
        }
    }
}
