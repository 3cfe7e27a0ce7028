/*
 * On each timer tick, when throughput quotas are enabled, emails every alert from the database
 * whose counter has reached its threshold percentage of the quota. The email gives the count, the
 * quota, the unit and the quota period. Each alert is marked sent only after its email succeeds,
 * so failures are tried again on later ticks.
 */
using System.Linq;
using NLog;
using SolsaVan.Database;
using SolsaVan.Services;
using SolsaVan.Settings;

namespace SolsaVan.Throughput
{
    /// <summary>
    /// Emails the throughput quota alerts not yet sent, and marks them sent
    /// </summary>
    public class ThroughputQuotaAlert : ITimerAction
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        private readonly IThroughputDB _db;
        private readonly ServerSettings _settings;

        public string Name => "Throughput quota alerts";

        public ThroughputQuotaAlert(IThroughputDB db, ServerSettings settings)
        {
            _db = db;
            _settings = settings;
        }

        public void DoTimerAction()
        {
            if (!_settings.UseThroughputQuota)
            {
                return;
            }

            // Multiplying both sides avoids dividing: with a quota of 1000 and an 80% threshold,
            // an alert qualifies once CurrentCount reaches 800.
            foreach (var alert in _db.GetQuotaAlerts().Where(a => a.CurrentCount * 100 >= a.Quota * a.Threshold))
            {
                var email = new EmailMessage(_settings)
                {
                    Subject = $"Throughput quota alert: {alert.Threshold}% of the quota used on {CommonFunctions.GetServerNameWithDomain()}",
                    Body = $"<p><b>{alert.CurrentCount} of {alert.Quota} {(alert.PageMode ? "pages" : "documents")} used ({alert.Threshold}% threshold)</b></p>" +
                           $"<p>{alert.LicenseInfo}</p><p>Quota period: {alert.Created:yyyy-MM-dd} to {alert.Expires:yyyy-MM-dd}</p>"
                };

                // An alert whose email fails stays unmarked and is reconsidered on the next tick.
                if (email.Send())
                {
                    _logger.Info("Sent throughput quota alert {0} for counter {1}", alert.ID, alert.CounterID);
                    _db.SetQuotaAlertSent(alert.ID);
                }
            }
        }
    }
}
