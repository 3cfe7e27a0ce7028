/*
 * Data shapes for backup jobs, their runs, what they cover and when they repeat, plus status and
 * storage figures. A Backup keeps its item selection and schedule as JSON strings, while
 * BackupConfiguration and BackupSchedule are object shapes with matching names that BackupResponse
 * carries next to Backup. Timestamps mix DateTime and DateTimeOffset, so converting between them
 * needs care with offsets.
 */
using System;
using System.Collections.Generic;

namespace PriraTor.AuthorityServer.Contracts.Models
{
    public class Backup
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public bool Deleted { get; set; }
        public string ConfigurationJSON { get; set; }
        public string ScheduleConfigurationJSON { get; set; }
        public DateTimeOffset LastCompleted { get; set; }
        public bool LastRunSuccessful { get; set; }
        public DateTimeOffset NextRun { get; set; }
        public string NotificationEmailAddress { get; set; }
        public bool SendSuccessEmails { get; set; }
        public int RunLimit { get; set; }
        public DateTime Created { get; set; }
    }

    public class BackupRun
    {
        public string ID { get; set; }
        public string BackupId { get; set; }
        public string Errors { get; set; }
        public string Output { get; set; }
        public string FileName { get; set; }
        public DateTime Created { get; set; }
    }

    public class BackupItem
    {
        public string Type { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Daily, Weekly and Monthly are separate nullable members, so one schedule can set any mix of
    /// them, or none; nothing here enforces a single choice.
    /// </summary>
    public class BackupSchedule
    {
        public DailySchedule Daily { get; set; }
        public WeeklySchedule Weekly { get; set; }
        public MonthlySchedule Monthly { get; set; }

        public class DailySchedule
        {
            public TimeSpan Time { get; set; }
        }

        public class WeeklySchedule
        {
            public TimeSpan Time { get; set; }
            public DayOfWeek Day { get; set; }
        }

        /// <summary>
        /// Day is a plain int with no range check, unlike WeeklySchedule, which uses the DayOfWeek
        /// enum; values such as 0 or 31 are accepted as given.
        /// </summary>
        public class MonthlySchedule
        {
            public TimeSpan Time { get; set; }
            public int Day { get; set; }
        }
    }

    /// <summary>
    /// AllItems sits beside the Items list, so a configuration can say all items while Items is
    /// null or empty.
    /// </summary>
    public class BackupConfiguration
    {
        public List<BackupItem> Items { get; set; }
        public bool AllItems { get; set; }
    }

    public class BackupStatus
    {
        public long DatabaseFileSize { get; set; }
        public long FoldersSize { get; set; }
        public int Errors { get; set; }
        public int NumberOfBackups { get; set; }
        public DateTimeOffset MostRecentRunDateTime { get; set; }
    }

    public class BackupStorageInfo
    {
        public long DriveAvailableFreeSpace { get; set; }
        public int TotalBackupRestoreCount { get; set; }
        public long TotalBackupsRestoreSize { get; set; }
    }
}
