/*
 * Plain data shapes for license request logs, the reports built from them and audit storage sizes,
 * with no behaviour of their own. A LicensesReport pairs per-file LicenseLogReport summaries with
 * the raw LicenseRequestLog rows, and each summary may carry a list of UserConnection entries.
 * Every member is an unvalidated auto-property, so lists start null and DateTimeOffset fields
 * start at DateTimeOffset.MinValue until a caller fills them.
 */
using System;
using System.Collections.Generic;

namespace PriraTor.AuthorityServer.Contracts.Models
{
    /// <summary>
    /// Created is a DateTimeOffset, so each row keeps its offset as well as its instant, unlike the
    /// DateTime fields used in several other models.
    /// </summary>
    public class LicenseRequestLog
    {
        public int ID { get; set; }
        public string Action { get; set; }
        public string Message { get; set; }
        public string DomainName { get; set; }
        public string MachineName { get; set; }
        public string UserName { get; set; }
        public string LicenseFileName { get; set; }
        public string LicensePoolName { get; set; }
        public int SeatNumber { get; set; }
        public bool Success { get; set; }
        public bool AlreadyConnected { get; set; }
        public string ErrorModel { get; set; }
        public string ErrorModelType { get; set; }
        public DateTimeOffset Created { get; set; }
    }

    /// <summary>
    /// ConnectedTimeSpan is a stored property of its own, not computed from Connected and
    /// Disconnected, so whoever builds a line must set all three consistently.
    /// </summary>
    public class LicenseRequestLogReportLine
    {
        public string Type { get; set; }
        public string MachineName { get; set; }
        public string DomainName { get; set; }
        public string LicenseFileName { get; set; }
        public string LicensePoolName { get; set; }
        public string UserName { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
        public int SeatNumber { get; set; }
        public int LicenseCount { get; set; }
        public DateTimeOffset Connected { get; set; }
        public DateTimeOffset Disconnected { get; set; }
        public TimeSpan ConnectedTimeSpan { get; set; }
        public bool OnHold { get; set; }
        public DateTimeOffset OnHoldReleased { get; set; }
        public string ConnectionFailureMessages { get; set; }
        public int ConnectionAttempts { get; set; }
    }

    public class LicensesReport
    {
        public List<LicenseLogReport> LicenseLogReports { get; set; }
        public List<LicenseRequestLog> LicenseLogs { get; set; }
    }

    /// <summary>
    /// Counts such as Failures and AlreadyConnectedCount are set by the code that builds the
    /// report; nothing here checks them against TotalConnectionAttempts.
    /// </summary>
    public class LicenseLogReport
    {
        public string LicenseFileName { get; set; }
        public int TotalConnectionAttempts { get; set; }
        public int Failures { get; set; }
        public int TotalMachines { get; set; }
        public int TotalUsers { get; set; }
        public int AlreadyConnectedCount { get; set; }
        public string TopMessage { get; set; }
        public int LicenseCount { get; set; }
        public bool ShowUserConnections { get; set; }
        public List<UserConnection> UserConnections { get; set; }
    }

    public class UserConnection
    {
        public string UserName { get; set; }
        public DateTimeOffset Connected { get; set; }
        public DateTimeOffset Disconnected { get; set; }
        public TimeSpan ConnectedTimeSpan { get; set; }
    }

    /// <summary>
    /// Both sizes are long, so totals beyond the roughly 2 GB range of int still fit.
    /// </summary>
    public class AuditStatus
    {
        public long AuditDatabaseFileSize { get; set; }
        public long LogsFolderSize { get; set; }
    }
}
