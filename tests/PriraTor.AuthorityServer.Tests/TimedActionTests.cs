/*
 * Exercises the server's periodic jobs by invoking its TimerManager callback directly through
 * reflection instead of waiting for the timer. Test data comes from the HTTP API, from an
 * IThroughputDB taken from a DI scope, or from raw SQL. Outgoing mail is captured by a minimal
 * SMTP listener on a loopback port. Together the tests cover expired resource locks, timed counter
 * resets, throughput quota alerts and monthly reports, and the rule that mail with credentials is
 * not sent without STARTTLS. ServerSettings is shared with every other test, so each SMTP field
 * changed here is reset in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PriraTor.AuthorityServer.Contracts.Models;
using SolsaVan.Database;
using SolsaVan.Services;
using SolsaVan.Settings;
using Xunit;

namespace PriraTor.AuthorityServer.Tests
{
    [Collection("Server")]
    public class TimedActionTests
    {
        private readonly ServerFixture _server;

        public TimedActionTests(ServerFixture server)
        {
            _server = server;
        }

        // One tick of the server's own TimerManager: each registered ITimerAction in turn
        private void RunTimedActions()
        {
            // Finds TimerManager by full name in the assembly that defines ITimerAction, fetches
            // the server's instance from its service provider and calls the non-public
            // TimerActionCallback with a null state.
            var timer_manager = typeof(ITimerAction).Assembly.GetType("SolsaVan.Services.TimerManager");
            timer_manager.GetMethod("TimerActionCallback", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_server.Services.GetService(timer_manager), new object[] { null });
        }

        [Fact]
        public void ExpiredLockIsCleared()
        {
            var client = _server.Client("ann");
            // The lock length is 1, and the sleep below waits long enough for the lock to have
            // expired.
            var claim = new { resource = "TIMED", id = "1", user = "ann", machine = "pc", length = 1 };
            Assert.Equal(HttpStatusCode.Created, client.PostAsync("api/v1/locks/lock", ServerFixture.Json(claim)).Result.StatusCode);
            Thread.Sleep(2100); // CURRENT_TIMESTAMP counts whole seconds

            RunTimedActions();

            // After one tick the lock's row must be gone from ResourceLocks.
            Assert.Equal(0L, _server.Sql("SELECT COUNT(*) FROM ResourceLocks WHERE Resource = 'TIMED'"));
        }

        [Fact]
        public void ExpiredTimedCounterRestartsWithItsNextResetDate()
        {
            var client = _server.Client("ann");
            // The counter starts at 5, so a reset to originalValue 1 can be seen.
            var counter = ServerFixture.Read(client.PostAsync("api/v1/counters", ServerFixture.Json(new { counterName = "TIMEDRESET", counterType = 2, prefix = "T", paddingWidth = 3, step = 1, currentValue = 5 })).Result);
            // A daily reset date two days back makes the reset overdue on the next tick.
            var timed = new { idCounterID = (int)counter["id"], originalValue = 1, resetPeriod = "Daily", resetDate = DateTime.UtcNow.Date.AddDays(-2) };
            Assert.Equal(HttpStatusCode.OK, client.PostAsync("api/v1/counters/timed", ServerFixture.Json(timed)).Result.StatusCode);

            RunTimedActions();

            var restarted = ServerFixture.Read(client.GetAsync("api/v1/counters").Result).Single(c => (string)c["counterName"] == "TIMEDRESET");
            // The reset replaces the counter row: the name stays the same but the id changes.
            Assert.NotEqual((int)counter["id"], (int)restarted["id"]);
            Assert.Equal(1, (int)restarted["currentValue"]);
            var after = ServerFixture.Read(client.GetAsync("api/v1/counters/timed/" + restarted["id"]).Result);
            Assert.Equal(1, (int)after["resetCount"]);
            // Traced: with a reset date of today minus 2 and a Daily period, the next date is
            // tomorrow, not today minus 1, and resetCount is 1. The two missed periods count as
            // one reset.
            Assert.Equal(DateTime.UtcNow.Date.AddDays(1), ((DateTime)after["resetDate"]).ToUniversalTime()); // the next one to come
        }

        [Fact]
        public void ThroughputAlertsAndMonthlyReportAreEmailedWhenDueAndRecorded()
        {
            var settings = _server.Services.GetService<ServerSettings>();
            var now = DateTime.Now;
            int alert_id, report_id;
            using (var scope = _server.Services.CreateScope())
            {
                var db = scope.ServiceProvider.GetService<IThroughputDB>();
                // A quota of 10 with one 9-page document is 90% used, which is past the 85%
                // threshold and below 95%.
                alert_id = db.IncrementThroughputCounter("TIMEDQUOTA", Documents(10, 9), true).Value.ID;
                // A quota of 1000 with documents of 3, 4 and 5 pages.
                report_id = db.IncrementThroughputCounter("TIMEDREPORT", Documents(1000, 3, 4, 5), true).Value.ID;
                db.UpdateThroughputCounterDetails(report_id, "info", true, now.Day);
                db.UpdateThroughputCounterDetails(alert_id, "", true, now.Day); // nothing last month
            }
            // Using day 15 keeps AddMonths(-1) inside the previous month whatever month it is now.
            var last_month = new DateTime(now.Year, now.Month, 15).AddMonths(-1);
            // Moves the 3-page and 4-page documents into last month; the 5-page one stays in this
            // month, so last month shows 2 documents and 7 pages.
            _server.Sql($"UPDATE [Throughput_TIMEDREPORT] SET Timestamp = '{last_month:yyyy-MM-dd} 12:00:00' WHERE Pages < 5");
            string unsent = $"SELECT GROUP_CONCAT(QuotaThreshold) FROM ThroughputQuotaAlerts WHERE CounterID = {alert_id} AND AlertSent = 0";
            string reported = $"SELECT COUNT(*) FROM ThroughputCounters WHERE ID IN ({alert_id}, {report_id}) AND LastMonthlyReport IS NOT NULL";
            // The report hour is set to 0 for this test and set back to 8 after the SMTP run.
            settings.SetIntegerValue("Server", "ThroughputMonthlyReportHour", 0);

            RunTimedActions(); // no SMTP settings: nothing can be emailed
            // All three thresholds are still unsent and no report is recorded, so a mail that
            // cannot be sent is not marked as done.
            Assert.Equal("85,95,100", _server.Sql(unsent));
            Assert.Equal(0L, _server.Sql(reported));

            var mails = RunTimedActionsWithSmtp("admin@localhost"); // each is sent once
            settings.SetIntegerValue("Server", "ThroughputMonthlyReportHour", 8);
            // Only 85 has been marked sent, because 9 of 10 pages is 90%.
            Assert.Equal("95,100", _server.Sql(unsent));
            Assert.Equal(2L, _server.Sql(reported));
            Assert.Single(mails, mail => mail.Contains("85%"));
            // SmtpResponder joins lines with "\n", so removing "=\n" undoes quoted-printable soft
            // line breaks before the text is matched.
            Assert.Single(mails, mail => mail.Replace("=\n", "").Contains("2 documents, 7 pages"));
            Assert.Single(mails, mail => mail.Replace("=\n", "").Contains("0 documents, 0 pages"));
        }

        [Fact]
        public void QuotaAlertReachesEveryAlertAddress()
        {
            using (var scope = _server.Services.CreateScope())
            {
                scope.ServiceProvider.GetService<IThroughputDB>().IncrementThroughputCounter("TIMEDTWO", Documents(20, 20), true);
            }

            // 20 of 20 pages is 100%, which crosses all three thresholds and gives three alert
            // mails.
            var mails = RunTimedActionsWithSmtp("ops@localhost;boss@localhost").Where(mail => mail.Contains("20 of 20 pages")).ToList();

            Assert.Equal(3, mails.Count);
            // The semicolon-separated setting becomes a single comma-separated To header in each
            // mail.
            Assert.All(mails, mail => Assert.Contains("To: ops@localhost, boss@localhost", mail));
            Assert.Equal(0L, _server.Sql("SELECT COUNT(*) FROM ThroughputQuotaAlerts a JOIN ThroughputCounters c ON c.ID = a.CounterID WHERE c.Name = 'TIMEDTWO' AND AlertSent = 0"));
        }

        [Fact]
        public void MailWithCredentialsIsNotSentWithoutTransportEncryption()
        {
            var settings = _server.Services.GetService<ServerSettings>();
            using (var scope = _server.Services.CreateScope())
            {
                scope.ServiceProvider.GetService<IThroughputDB>().IncrementThroughputCounter("TIMEDTLS", Documents(30, 30), true);
            }

            // With a username set, the server will not send mail without STARTTLS, and this
            // listener never offers it.
            settings.SmtpUsername = "server";
            try
            {
                Assert.Empty(RunTimedActionsWithSmtp("ops@localhost")); // the listener offers no STARTTLS
            }
            finally
            {
                settings.SmtpUsername = "";
            }
            // All three alerts remain unsent because nothing was delivered.
            Assert.Equal(3L, _server.Sql("SELECT COUNT(*) FROM ThroughputQuotaAlerts a JOIN ThroughputCounters c ON c.ID = a.CounterID WHERE c.Name = 'TIMEDTLS' AND AlertSent = 0"));
            _server.Sql("UPDATE ThroughputQuotaAlerts SET AlertSent = 1 WHERE CounterID IN (SELECT ID FROM ThroughputCounters WHERE Name = 'TIMEDTLS')"); // not for the other tests' listeners
        }

        // Two ticks with the alerts emailed to the given addresses through a loopback SMTP listener; returns the mails it took
        private List<string> RunTimedActionsWithSmtp(string alert_email)
        {
            var settings = _server.Services.GetService<ServerSettings>();
            var mails = new List<string>();
            // Port 0 gives a free loopback port, which goes into SmtpPort below.
            var smtp = new TcpListener(IPAddress.Loopback, 0);
            smtp.Start();
            // Runs in the background; stopping the listener in the finally block makes the pending
            // accept throw, which ends the task.
            Task.Run(() => SmtpResponder(smtp, mails));
            try
            {
                settings.SmtpServer = "127.0.0.1";
                settings.SmtpPort = ((IPEndPoint)smtp.LocalEndpoint).Port;
                settings.SmtpFromAddress = "server@localhost";
                settings.AlertDefaultEmail = alert_email;
                RunTimedActions();
                // Two ticks let callers check that anything already sent is not sent again.
                RunTimedActions();
            }
            finally
            {
                smtp.Stop();
                // Blank SMTP fields and port 25 are restored, so other tests' ticks have no SMTP
                // settings again.
                settings.SmtpServer = settings.SmtpFromAddress = settings.AlertDefaultEmail = "";
                settings.SmtpPort = 25;
            }
            return mails;
        }

        private static ThroughputStatus Documents(int quota, params int[] pages)
        {
            // Builds one document named doc.pdf for each page count, with PageMode on and an
            // expiry a year ahead.
            return new ThroughputStatus { Quota = quota, PageMode = true, Expires = DateTime.UtcNow.AddYears(1), Documents = pages.Select(p => new ThroughputDocument { Filename = "doc.pdf", Pages = p }).ToList() };
        }

        /// <summary>
        /// A minimal SMTP peer. It greets with 220 and answers every command with 250 until DATA,
        /// which gets 354. It then collects lines until a lone "." and stores the message. QUIT
        /// gets 221. Because EHLO receives a bare 250, no extensions such as STARTTLS or AUTH are
        /// advertised.
        /// </summary>
        private static void SmtpResponder(TcpListener listener, List<string> mails)
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                // Each connection is handled on its own task, which is why the list is locked when
                // a mail is added.
                Task.Run(() =>
                {
                    var reader = new StreamReader(client.GetStream());
                    var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    writer.WriteLine("220 localhost");
                    string line, mail = null;
                    while ((line = reader.ReadLine()) != null && !line.StartsWith("QUIT"))
                    {
                        if (mail == null)
                        {
                            // mail == null means command mode; an empty string marks that DATA has
                            // started.
                            mail = line.StartsWith("DATA") ? "" : null;
                            writer.WriteLine(mail == null ? "250 OK" : "354 Go on");
                        }
                        else if (line == ".")
                        {
                            lock (mails) mails.Add(mail);
                            mail = null;
                            writer.WriteLine("250 OK");
                        }
                        else
                        {
                            // Lines are joined with "\n" rather than CRLF, and dot-stuffed lines
                            // are kept as received.
                            mail += line + "\n";
                        }
                    }
                    writer.WriteLine("221 Bye");
                    client.Dispose();
                });
            }
        }
    }
}
