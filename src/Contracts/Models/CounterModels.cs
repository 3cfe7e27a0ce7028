/*
 * Data shapes for resource locks, named ID counters with optional timed resets, and throughput
 * quotas with their alerts. An IDCounterModel pairs a counter with a TimedResetIDCounter, which
 * has an IDCounterID field of the same type as IDCounter.ID, and a ThroughputStatus carries the
 * documents counted against its quota. All members are plain auto-properties with no checks, so
 * limits such as Quota versus Count are kept by the code that fills them.
 */
using System;
using System.Collections.Generic;

namespace PriraTor.AuthorityServer.Contracts.Models
{
    public class ResourceLockData
    {
        public string Resource { get; set; }
        public string ID { get; set; }
        public string User { get; set; }
        public string Machine { get; set; }
        public int Length { get; set; }
        public bool Locked { get; set; }
        public DateTime Created { get; set; }
        public DateTime Expires { get; set; }
    }

    /// <summary>
    /// OutputValue is a stored string, not derived here from Prefix, PaddingWidth and CurrentValue,
    /// and CounterType is an int rather than an IDCounterType reference.
    /// </summary>
    public class IDCounter
    {
        public int ID { get; set; }
        public string CounterName { get; set; }
        public int CounterType { get; set; }
        public string Prefix { get; set; }
        public int PaddingWidth { get; set; }
        public int Step { get; set; }
        public DateTime Created { get; set; }
        public int CurrentValue { get; set; }
        public bool Disabled { get; set; }
        public string OutputValue { get; set; }
    }

    public class IDCounterType
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }

    public class IDCounterModel
    {
        public IDCounter Counter { get; set; }
        public TimedResetIDCounter TimedResetIDCounter { get; set; }
    }

    /// <summary>
    /// OriginalValue and ResetCount are separate ints, and ResetPeriod is free text whose format is
    /// not checked here.
    /// </summary>
    public class TimedResetIDCounter
    {
        public int ID { get; set; }
        public int IDCounterID { get; set; }
        public int ResetCount { get; set; }
        public int OriginalValue { get; set; }
        public DateTime ResetDate { get; set; }
        public string ResetPeriod { get; set; }
    }

    public class ThroughputStatus
    {
        public int ID { get; set; }
        public string CounterName { get; set; }
        public string LicenseName { get; set; }
        public bool FileIsMissing { get; set; }
        public DateTime Created { get; set; }
        public DateTime Expires { get; set; }
        public int Quota { get; set; }
        public int Count { get; set; }
        public bool PageMode { get; set; }
        public string LicenseInfo { get; set; }
        public bool SendMonthlyReport { get; set; }
        public int MonthlyReportDay { get; set; }
        public DateTime LastMonthlyReport { get; set; }
        public List<ThroughputDocument> Documents { get; set; }
    }

    /// <summary>
    /// Each entry pairs a file name with a page count; neither is checked, so zero or negative
    /// Pages pass through unchanged.
    /// </summary>
    public class ThroughputDocument
    {
        public string Filename { get; set; }
        public int Pages { get; set; }
    }

    public class ThroughputQuotaAlertDetails
    {
        public int ID { get; set; }
        public int CounterID { get; set; }
        public int Quota { get; set; }
        public int CurrentCount { get; set; }
        public int Threshold { get; set; }
        public DateTime Created { get; set; }
        public DateTime Expires { get; set; }
        public bool PageMode { get; set; }
        public string LicenseInfo { get; set; }
        public bool AlertSent { get; set; }
    }
}
