/*
 * Declares the storage contract for backup definitions, their runs, and the items and schedule
 * each backup holds. Items and schedule configuration pass through as JSON strings, with
 * conversion methods in both directions. Runs belong to a backup through its string ID. Run times
 * are changed with their own update call, apart from the general update request.
 */
using System;
using System.Collections.Generic;
using PriraTor.AuthorityServer.Contracts.Models;
using PriraTor.AuthorityServer.Contracts.Request;

namespace SolsaVan.Database
{
    public interface IBackupsDB
    {
        List<Backup> GetAllBackups();

        Backup GetBackup(string backupID);

        Backup CreateBackup(BackupRequest backupRequest);

        List<BackupItem> GetAllBackupItems();

        Backup UpdateBackupRunTime(Backup backup);

        Backup UpdateBackup(UpdateBackupRequest updateBackupRequest);

        BackupRun CreateBackupRun(BackupRun backupRun);

        List<BackupRun> GetBackupRuns(string backupID);
        
        void DeleteBackup(string backupID);

        BackupRun GetBackupRun(string backupRunID);

        /// <summary>
        /// Takes item names as plain strings, while ConvertJsonBackupItems returns BackupItem
        /// objects, so the two conversions do not mirror each other.
        /// </summary>
        string ConvertBackupItemsToJson(List<string> items);

        List<BackupItem> ConvertJsonBackupItems(string itemsJSON);

        DateTime GetNextRunTime(Backup backup);

        BackupSchedule ConvertJsonBackupScheduleConfig(string config);

        string ConvertBackupScheduleConfigToJson(BackupSchedule config);

        bool ConfigurationJSONIsAllItems(string configurationJSON);

        bool DeleteBackupRun(BackupRun backupRun);
    }
}
