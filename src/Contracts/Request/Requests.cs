/*
 * Request bodies for backups, license reports, profile updates, counters, user settings, licensing
 * calls and login. The four licensing requests all derive from LicensingRequestModel, and only the
 * grab request adds a field, so the others differ only by type.
 */
using System;
using System.Collections.Generic;
using PriraTor.AuthorityServer.Contracts.Models;

namespace PriraTor.AuthorityServer.Contracts.Request
{
    public class BackupRequest
    {
        public string Name { get; set; }
        public string Location { get; set; }
        // The items to back up: their names, or "AllItems"
        public List<string> Items { get; set; }
        public BackupSchedule Schedule { get; set; }
        public string NotificationEmailAddress { get; set; }
        public bool SendSuccessEmails { get; set; }
        public int RunLimit { get; set; }
    }

    /// <summary>
    /// Reuses every BackupRequest field and adds only the Id of the backup to change.
    /// </summary>
    public class UpdateBackupRequest : BackupRequest
    {
        public string Id { get; set; }
    }

    public class LicenseReportRequest
    {
        /// <summary>
        /// Both dates are nullable, so a request may leave either end of the range open.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int Take { get; set; }
    }

    public class ConfigProfileUpdateRequest
    {
        public List<string> ProfileNames { get; set; }
        public DateTime NewerThan { get; set; }
    }

    public class IDCounterIncrementRequest
    {
        public string CounterName { get; set; }
        public string User { get; set; }
        public string Machine { get; set; }
        public string RequestID { get; set; }
    }

    public class UserSettingSetRequest
    {
        public string Username { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Carries one Value for many Names, matching SqliteUserSettingsDB.SetUserSettings, which
    /// writes that single value under each listed name in one transaction.
    /// </summary>
    public class UserSettingsSetRequest
    {
        public string Username { get; set; }
        public List<string> Names { get; set; }
        public string Value { get; set; }
    }

    public class LicensingGrabRequest : LicensingRequestModel
    {
        public string NetworkKey { get; set; }
    }

    /// <summary>
    /// Declares no members of its own; its distinct type is all that separates it from the other
    /// licensing requests.
    /// </summary>
    public class LicensingHeartbeatRequest : LicensingRequestModel
    {
    }

    public class LicensingReleaseRequest : LicensingRequestModel
    {
    }

    public class LicensingGetFileRequest : LicensingRequestModel
    {
    }

    public class LoginRequest
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
