/*
 * Declares the storage contract for named throughput counters. Counters can be looked up by name
 * or by numeric id, incremented with a status payload, and queried for period statistics. It also
 * covers quota alerts and per-counter monthly-report bookkeeping.
 */
using System;
using System.Collections.Generic;
using PriraTor.AuthorityServer.Contracts.Models;
using PriraTor.AuthorityServer.Database;

namespace SolsaVan.Database
{
    public interface IThroughputDB
    {
        IList<ThroughputStatus> GetAllThroughputCounters();
        DbResult<ThroughputStatus> GetThroughputCounterStatus(string counter_name);
        DbResult<ThroughputStatus> GetThroughputCounterByID(int counter_id);
        DbResult<ThroughputStatus> IncrementThroughputCounter(string counter_name, ThroughputStatus data, bool create_if_required = false);

        /// <summary>
        /// Returns the counts through the ref documents and pages arguments. The period includes
        /// start_day_inclusive and stops before end_day_exclusive, so adjacent periods can share a
        /// boundary day without overlapping.
        /// </summary>
        bool GetThroughputCounterStatsForTimePeriod(string counter_name, DateTime start_day_inclusive,
            DateTime end_day_exclusive, ref int documents, ref int pages);

        IList<ThroughputQuotaAlertDetails> GetQuotaAlerts(bool include_already_sent = false);

        bool UpdateThroughputCounterDetails(int counter_id, string license_info, bool send_monthly_report,
            int monthly_report_day);

        bool SetQuotaAlertSent(int alert_id, bool sent_flag = true);
        bool SetLastMonthlyReportSent(int counter_id, bool clear_sent_date = false);
    }
}
