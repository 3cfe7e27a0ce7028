/*
 * Runs on each timer tick and, once the configured hour has passed, emails every counter whose
 * monthly report day is today a summary of last calendar month's documents and pages. A counter is
 * marked sent only when its email goes out. Its last-sent time, compared in local time, then stops
 * repeats for the rest of the day, while a failed lookup or send is retried on later ticks.
 */
using System;
using NLog;
using SolsaVan.Database;
using SolsaVan.Services;
using SolsaVan.Settings;

namespace SolsaVan.Throughput
{
    /// <summary>
    /// Emails each counter's previous month of documents and pages on its monthly report day, and records it
    /// </summary>
    public class ThroughputMonthlyReport : ITimerAction
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        private readonly IThroughputDB _db;
        private readonly ServerSettings _settings;

        public string Name => "Throughput monthly report";

        public ThroughputMonthlyReport(IThroughputDB db, ServerSettings settings)
        {
            _db = db;
            _settings = settings;
        }

        public void DoTimerAction()
        {
            var now = DateTime.Now;
            // Every tick from this hour onward tries again, so reports left unsent earlier in the
            // day still go out.
            if (now.Hour < _settings.ThroughputMonthlyReportHour)
            {
                return;
            }

            var this_month = new DateTime(now.Year, now.Month, 1);
            // The window runs from the first of last month to the first of this month; in January
            // AddMonths(-1) gives December of the year before.
            var last_month = this_month.AddMonths(-1);

            foreach (var counter in _db.GetAllThroughputCounters())
            {
                // Skips counters that have reports off, whose report day is not today, or that
                // were already reported today.
                if (!counter.SendMonthlyReport || counter.MonthlyReportDay != now.Day || counter.LastMonthlyReport.ToLocalTime().Date == now.Date)
                {
                    continue;
                }

                int documents = 0;
                int pages = 0;
                // The local month boundaries are converted to UTC for the query; if the lookup
                // fails the counter is left unmarked.
                if (!_db.GetThroughputCounterStatsForTimePeriod(counter.CounterName, last_month.ToUniversalTime(), this_month.ToUniversalTime(), ref documents, ref pages))
                {
                    continue;
                }

                var email = new EmailMessage(_settings)
                {
                    Subject = $"Throughput report for {last_month:MMMM yyyy}: {counter.LicenseName}",
                    Body = $"<p><b>{counter.LicenseName}</b> on {CommonFunctions.GetServerNameWithDomain()}</p>" +
                           $"<p>{last_month:MMMM yyyy}: {documents} documents, {pages} pages</p><p>{counter.LicenseInfo}</p>"
                };

                // Recording the send only on success leaves a failed email to be retried on the
                // next tick.
                if (email.Send())
                {
                    _logger.Info("Sent throughput monthly report for counter '{0}'", counter.CounterName);
                    _db.SetLastMonthlyReportSent(counter.ID);
                }
            }
        }
    }
}
