/*
 * Runs file backups: copies configured files and folders into a temporary folder, zips it into the
 * backup's location and records a run; restores put those items back from a stored or uploaded zip
 * after a snapshot of the current items. The database handle and settings are static fields set by
 * the constructor, and the scheduler by ConfigureQuartz, so both must happen before the static
 * methods are used. Scheduled runs use Quartz: CreateBackupScheduleJob registers a one-shot job
 * per backup and next-run time, BackupJob calls Run, and Run then schedules the following job.
 * Errors and output accumulate as pipe-separated text.
 */
using SolsaVan.Settings;
using PriraTor.AuthorityServer.Contracts.Models;
using PriraTor.AuthorityServer.Contracts.Response;
using PriraTor.AuthorityServer.Utils;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SolsaVan.Database;
using SolsaVan.Services;
using NLog;
using Quartz;
using Quartz.Impl;
using System.Runtime.CompilerServices;

namespace PriraTor.AuthorityServer.Services
{
    /// <summary>
    /// This class is responsible for handling backups
    /// </summary>
    public class BackupService
    {
        private static NLog.ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so every instance shares the settings passed to the most recent constructor
        /// call; read by GetBackupStatus for the database path and by SendBackupEmail.
        /// </summary>
        private static ServerSettings _settings;

        /// <summary>
        /// Static so the static Run, Restore and BackupJob paths can reach the database; it stays
        /// null until a BackupService has been constructed.
        /// </summary>
        private static IBackupsDB _backupsDB;
        /// <summary>
        /// Assigned by ConfigureQuartz; CreateBackupScheduleJob and RemoveBackupScheduleJob use it
        /// and need it to be set first.
        /// </summary>
        public static IScheduler _scheduler;

        public BackupService(IBackupsDB db, ServerSettings server_settings)
        {
            _backupsDB = db;
            _settings = server_settings;
        }

        //Get a single backup, use the backup ID property
        public Backup GetBackup(string backupId)
        {
            return _backupsDB.GetBackup(backupId);
        }

        //Prepares the response for the UI
        public BackupResponse BuildBackupResponse(Backup backup)
        {
            // Copies the stored fields one to one; the parsed configuration, schedule and disk
            // figures are added below.
            BackupResponse response = new BackupResponse
            {
                Location = backup.Location,
                LastRunSuccessful = backup.LastRunSuccessful,
                ConfigurationJSON = backup.ConfigurationJSON,
                Created = backup.Created,
                Deleted = backup.Deleted,
                SendSuccessEmails = backup.SendSuccessEmails,
                ID = backup.ID,
                LastCompleted = backup.LastCompleted,
                Name = backup.Name,
                NextRun = backup.NextRun,
                NotificationEmailAddress = backup.NotificationEmailAddress,
                ScheduleConfigurationJSON = backup.ScheduleConfigurationJSON,
                RunLimit = backup.RunLimit
            };

            BackupConfiguration bc = new BackupConfiguration()
            {
                Items = _backupsDB.ConvertJsonBackupItems(backup.ConfigurationJSON)
            };
            // When the stored JSON means all items, the response carries the database's current
            // full item list instead of the items saved in the JSON.
            if (_backupsDB.ConfigurationJSONIsAllItems(backup.ConfigurationJSON))
            {
                bc.AllItems = true;
                bc.Items = _backupsDB.GetAllBackupItems();
            }
            else
            {
                bc.AllItems = false;
                bc.Items = _backupsDB.ConvertJsonBackupItems(backup.ConfigurationJSON);
            }

            response.BackupSchedule = _backupsDB.ConvertJsonBackupScheduleConfig(backup.ScheduleConfigurationJSON);
            response.Configuration = bc;
            // Touches the disk: reads drive free space and checks the archive of every stored run,
            // so building a response costs a file check per run.
            response.StorageInfo = GetBackupStorageInfo(backup);
            return response;
        }

        /// <summary>
        /// This creates the backup
        /// Stores the response in the backup run database
        /// </summary>
        /// <param name="backupIdAndRunTime"></param>
        /// <returns></returns>
        public static async Task<BackupRun> Run(string backupIdAndRunTime)
        {
            // The argument has the form 'ID|NextRun' when it comes from a scheduled job; only the
            // part before the first pipe is used, and a plain ID without a pipe works the same
            // way.
            string backupId = backupIdAndRunTime.Split('|')[0];

            BackupRun backupRun = new BackupRun()
            {
                Errors = "",
                Output = "",
                BackupId = backupId
            };

            Backup backup = _backupsDB.GetBackup(backupId);
            _logger.Info("Runninng backup: '{0}', ID: {1} at {2}", backup.Name, backup.ID, DateTimeOffset.UtcNow);

            // Prefixes the backup name with the local time to the second; the zip file name is
            // derived from it.
            string archiveFolderName = CreateArchiveFolderName(backup.Name);

            string tempPath = FileAndFolderHelper.GetTempPath();
            _logger.Debug("Creating temporary folder for backups: {0}", tempPath);
            // CreateBackupFile copies the items into this folder before zipping it.
            Directory.CreateDirectory(tempPath);
            DirectoryInfo tempPathDirInfo = FileAndFolderHelper.CreateDirectoryInfoWithLongPathName(tempPath);

            string zipFileName = FileAndFolderHelper.CreateZipFileName(archiveFolderName);
            string zipFilePath = "";

            try
            {
                // Constructing DirectoryInfo and resolving the full path throw for a malformed or
                // empty location; the failure is only recorded in Errors, zipFilePath stays empty
                // and the run carries on.
                DirectoryInfo backupLocationDirInfo = new DirectoryInfo(backup.Location);
                zipFilePath = Path.Combine(Path.GetFullPath(backup.Location), zipFileName);
            }
            catch (Exception ex)
            {
                backupRun.Errors += "The backup location " + backup.Location + " could not be created.: " + ex.Message;
                _logger.Error(ex, "The backup location " + backup.Location + " could not be created.: " + ex.Message);
            }

            DirectoryInfo zipDirectory = FileAndFolderHelper.CreateDirectoryInfoWithLongPathName(zipFilePath);

            // A backup flagged as deleted does nothing further: no archive, no database record, no
            // rescheduling, and the returned run is not stored.
            if (!backup.Deleted)
            {
                //copy to temp location - all try blocks and catch here are due to long file names causing issues with .NET Core
                try
                {
                    List<BackupItem> items = new List<BackupItem>();

                    // A plain substring test on the raw JSON picks the full item list; otherwise
                    // the items saved in the JSON are used.
                    if (backup.ConfigurationJSON.Contains("AllItems"))
                    {
                        items = _backupsDB.GetAllBackupItems();
                    }
                    else
                    {
                        items = _backupsDB.ConvertJsonBackupItems(backup.ConfigurationJSON);
                    }

                    // The zip is written into this folder, so it must exist before
                    // CreateBackupFile runs.
                    if (!Directory.Exists(backup.Location))
                    {
                        _logger.Debug("Creating backup directory '{0}'", backup.Location);
                        Directory.CreateDirectory(backup.Location);
                    }

                    Directory.CreateDirectory(tempPath);

                    // Missing source items come back as appended error text, while an exception
                    // from copying or folder creation jumps to the catch below, so no counts or
                    // file name are recorded.
                    backupRun.Errors = CreateBackupFile(backupRun.Errors, items, tempPathDirInfo, zipDirectory);

                    // Counted after zipping and before the temporary folder is deleted, so the
                    // figures describe what was copied; nested folders at every depth are
                    // included.
                    int directoryCount = Directory.GetDirectories(tempPath, "*", SearchOption.AllDirectories).Length;
                    int fileCount = Directory.GetFiles(tempPath, "*", SearchOption.AllDirectories).Length;

                    //delete temp folders
                    FileAndFolderHelper.DeleteFolder(FileAndFolderHelper.CreateDirectoryInfoWithLongPathName(tempPath));

                    // Set even when CreateBackupFile reported missing items or a zip failure; only
                    // an exception skips it.
                    backup.LastCompleted = DateTimeOffset.UtcNow;
                    backupRun.FileName = zipFileName;
                    backupRun.Output += string.Format(" Folders {0} Files: {1} | ", directoryCount, fileCount);
                }
                catch (Exception ex)
                {
                    _logger.Error("Could not complete backup run: {0}", ex.Message);
                    // Output is cleared so the run shows only the error text, and the file name
                    // marks that there is no archive for this run.
                    backupRun.FileName = "No file created";
                    backupRun.Output = "";
                    backupRun.Errors += ex.Message;
                    FileAndFolderHelper.DeleteFolder(FileAndFolderHelper.CreateDirectoryInfoWithLongPathName(tempPath)); //Extra delete, just to be sure
                }

                // Strips the trailing separator: 'x does not exist. | ' becomes 'x does not exist.
                // |' after Trim and 'x does not exist. ' after TrimEnd, so the text no longer ends
                // in an empty piece.
                backupRun.Output = backupRun.Output.Trim();
                backupRun.Output = backupRun.Output.TrimEnd('|');
                backupRun.Errors = backupRun.Errors.Trim();
                backupRun.Errors = backupRun.Errors.TrimEnd('|');

                // Success means no error text at all; a single missing item marks the whole run as
                // failed even if a zip was written.
                if (string.IsNullOrEmpty(backupRun.Errors))
                {
                    backup.LastRunSuccessful = true;
                }
                else
                {
                    backup.LastRunSuccessful = false;
                }

                // DeleteBackupRunsToLimit orders runs by this value, so it must be set before the
                // run is stored.
                backupRun.Created = DateTime.UtcNow;

                // Each finished run computes the next time and registers a new job keyed by it,
                // which keeps a recurring schedule going as a chain of one-shot triggers.
                if (BackupHasSchedule(backup))
                {
                    backup.NextRun = _backupsDB.GetNextRunTime(backup);
                    CreateBackupScheduleJob(backup);
                }
                // Mail goes out when an address is set and either the run failed or success mails
                // are wanted; the mail text is built from Output before the note below is
                // appended, so that note is not in the mail itself.
                if (!string.IsNullOrEmpty(backup.NotificationEmailAddress))
                {
                    if (!backup.LastRunSuccessful || backup.SendSuccessEmails)
                    {
                        if (SendBackupEmail(backup, backupRun))
                        {
                            backupRun.Output += " Email Sent to " + backup.NotificationEmailAddress;
                        }
                        else
                        {
                            backupRun.Output += " Could not send email " + backup.NotificationEmailAddress;
                        }
                    }
                }

                // Saves the backup's updated state, then stores the run and keeps the copy the
                // database returns; pruning comes last so the new run counts toward RunLimit.
                _backupsDB.UpdateBackupRunTime(backup);
                backupRun = _backupsDB.CreateBackupRun(backupRun);

                DeleteBackupRunsToLimit(backup);
            }
            return backupRun;
        }

        /// <summary>
        /// Deletes backup runs based on backup schedule
        /// </summary>
        /// <param name="backup"></param>
        /// <returns></returns>
        private static bool DeleteBackupRunsToLimit(Backup backup)
        {
            // A RunLimit of zero or less keeps every run.
            if (backup.RunLimit > 0)
            {
                List<BackupRun> toBeDeletedBackupRuns = new List<BackupRun>();
                // Oldest first, so the loop collects the oldest runs until only RunLimit remain:
                // with 7 runs and a limit of 5 it adds a run while 7-0 and 7-1 exceed 5, stops at
                // 7-2 = 5, and the two oldest are deleted.
                IOrderedEnumerable<BackupRun> backupRuns = _backupsDB.GetBackupRuns(backup.ID).OrderBy(br => br.Created);

                foreach (BackupRun br in backupRuns)
                {
                    if (backupRuns.Count() - toBeDeletedBackupRuns.Count <= backup.RunLimit)
                    {
                        break;
                    }
                    toBeDeletedBackupRuns.Add(br);
                }
                foreach (BackupRun br in toBeDeletedBackupRuns)
                {
                    _backupsDB.DeleteBackupRun(br);
                    // Removes the run's archive from the backup's current location as well as its
                    // record.
                    FileAndFolderHelper.DeleteFile(new FileInfo(Path.Combine(backup.Location, br.FileName)));
                }
            }
            return true;
        }

        /// <summary>
        /// Copies backup files to a directory then zips the directory
        /// </summary>
        /// <param name="backupErrors"></param>
        /// <param name="configItems"></param>
        /// <param name="archiveFolderPath"></param>
        /// <param name="zipDirectory"></param>
        /// <param name="backup_file_type"></param>
        /// <returns></returns>
        public static string CreateBackupFile(string backupErrors, List<BackupItem> configItems, DirectoryInfo archiveFolderPath, DirectoryInfo zipDirectory, string backup_file_type = "backup")
        {
            // Each item lands at the top of the archive folder under its Name, which is what
            // CopyConfigItems matches on during a restore; items with any other Type are ignored.
            foreach (BackupItem item in configItems)
            {
                if (item.Type == "File")
                {
                    if (File.Exists(item.Path))
                    {
                        // Overwrites a same-named file already copied, so two file items with the
                        // same Name leave only the last one.
                        File.Copy(item.Path, Path.Combine(archiveFolderPath.FullName, item.Name), true);
                    }
                    else
                    {
                        _logger.Error("Creating " + backup_file_type + " file: " + item.Path + " does not exist");
                        // A missing source is recorded as text ending in ' | ' rather than thrown,
                        // so one missing item does not stop the others.
                        backupErrors += item.Path + " does not exist. | ";
                    }
                }

                if (item.Type == "Folder")
                {
                    if (Directory.Exists(item.Path))
                    {
                        DirectoryInfo subDirectory = Directory.CreateDirectory(Path.Combine(archiveFolderPath.FullName, item.Name));
                        // CopyAll's returned text is appended to the errors as it is.
                        backupErrors += FileAndFolderHelper.CopyAll(FileAndFolderHelper.CreateDirectoryInfoWithLongPathName(item.Path), subDirectory);
                    }
                    else
                    {
                        _logger.Error("Creating " + backup_file_type + " file: " + item.Path + " does not exist");
                        backupErrors += item.Path + " does not exist. | ";
                    }
                }
            }

            try
            {
                // includeBaseDirectory is false, so the zip's root holds the item names directly;
                // ZipFile also throws if the target file already exists, which is caught here and
                // reported as error text.
                ZipFile.CreateFromDirectory(archiveFolderPath.FullName, zipDirectory.FullName, CompressionLevel.Optimal, false);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Could not create {0} zip from directory {1}. Error: {2}", backup_file_type, archiveFolderPath, ex.Message));
                backupErrors += "Could not create " + backup_file_type + " zip: " + ex.Message + " | ";
            }
            return backupErrors;
        }

        /// <summary>
        /// This snapshot of the current system before a restore is done in case the wrong backup is restored.
        /// </summary>
        /// <returns>A string, empty string if it worked an error message if it did not</returns>
        private static string CreateSnapShotBeforeRestore(string backupRunId)
        {
            // An empty result means success; any non-empty text, including missing-item notes from
            // CreateBackupFile, makes the callers abort the restore.
            string restore_error = "";
            _logger.Debug("Creating snapshot for backup restore: " + backupRunId);
            string archiveFolderName = CreateArchiveFolderName("Restore");

            DirectoryInfo tempPathDirInfo = FileAndFolderHelper.CreateDirectoryInfoWithLongPathName(FileAndFolderHelper.GetTempPath());

            Directory.CreateDirectory(ServerSettings.BackupRestorationFolderPath);
            // The snapshot zip goes to the restoration folder, not a backup's location, and covers
            // every item the database lists rather than one backup's items.
            string zip_path = Path.Combine(ServerSettings.BackupRestorationFolderPath, FileAndFolderHelper.CreateZipFileName(archiveFolderName));
            DirectoryInfo zipDirectory = FileAndFolderHelper.CreateDirectoryInfoWithLongPathName(zip_path);

            try
            {
                restore_error = CreateBackupFile(restore_error, _backupsDB.GetAllBackupItems(), tempPathDirInfo, zipDirectory, "restore");
                FileAndFolderHelper.DeleteFolder(tempPathDirInfo);
                return restore_error;
            }
            catch (Exception ex)
            {
                string message = "Could not create emergency restore zip. Error: " + ex.Message;
                _logger.Error(message);
                FileAndFolderHelper.DeleteFolder(tempPathDirInfo);
                return message;
            }
        }

        /// <summary>
        /// Restores from a backup
        /// </summary>
        /// <param name="backupRunId"></param>
        /// <returns></returns>
        public static string Restore(string backupRunId, bool createSnapshot)
        {
            string restore_error = "";
            _logger.Debug("Restoring backup: " + backupRunId);

            if (!Directory.Exists(ServerSettings.BackupRestorationFolderPath))
            {
                Directory.CreateDirectory(ServerSettings.BackupRestorationFolderPath);
            }

            // The snapshot comes first so current files are captured before any are overwritten;
            // if it reports anything, nothing is restored and its message is returned.
            if (createSnapshot)
            {
                string snapShotStatus = CreateSnapShotBeforeRestore(backupRunId);
                if (!string.IsNullOrEmpty(snapShotStatus))
                {
                    return snapShotStatus;
                }
            }

            // The archive is found by joining the parent backup's current Location with the run's
            // stored file name.
            BackupRun backupRun = _backupsDB.GetBackupRun(backupRunId);
            Backup backup = _backupsDB.GetBackup(backupRun.BackupId);
            string restoringFromFolderPath = FileAndFolderHelper.GetTempPath();
            _logger.Debug("Creating 'restoring from folder': " + restoringFromFolderPath + " for backup restore");

            Directory.CreateDirectory(restoringFromFolderPath);
            DirectoryInfo restoredFolderDirInfo = FileAndFolderHelper.CreateDirectoryInfoWithLongPathName(restoringFromFolderPath);

            try
            {
                // Only the items listed in the backup's saved JSON are copied back; live items not
                // in that list are not touched.
                FileAndFolderHelper.ExtractLongFolderZipFiles(ZipFile.OpenRead(Path.Combine(backup.Location, backupRun.FileName)), restoringFromFolderPath);
                restore_error = CopyConfigItems(_backupsDB.ConvertJsonBackupItems(backup.ConfigurationJSON), restoredFolderDirInfo, restore_error);
                _logger.Debug("Deleting 'restoring from' folder: " + restoredFolderDirInfo.FullName);
                FileAndFolderHelper.DeleteFolder(restoredFolderDirInfo);
                return restore_error;
            }
            catch (Exception ex)
            {
                // On failure the temporary folder is deleted and the exception message becomes the
                // error text; live items already copied before the failure stay replaced.
                _logger.Error(ex.Message);
                FileAndFolderHelper.DeleteFolder(restoredFolderDirInfo);
                restore_error += ex.Message;
            }
            return restore_error;
        }

        /// <summary>
        /// Puts each item back from the extracted folder, matching top-level entries by Name as
        /// CreateBackupFile wrote them, and appends the text returned by the copy helpers to
        /// output_message.
        /// </summary>
        private static string CopyConfigItems(List<BackupItem> configItems, DirectoryInfo restoredFolderDirInfo, string output_message)
        {
            foreach (BackupItem config_item in configItems)
            {
                DirectoryInfo configItemDir = FileAndFolderHelper.CreateDirectoryInfoWithLongPathName(config_item.Path);

                if (config_item.Type == "Folder")
                {
                    _logger.Debug("Deleting backup config item: " + configItemDir.FullName);

                    // Only when the extracted folder exists is the live folder deleted and
                    // recopied, so a missing entry leaves the live folder as it was with just a
                    // warning, while a present entry replaces the live folder entirely, dropping
                    // files added since the backup.
                    DirectoryInfo restoredConfigItem = restoredFolderDirInfo.GetDirectories().FirstOrDefault(d => d.Name == config_item.Name);
                    if (restoredConfigItem != null && restoredConfigItem.Exists)
                    {
                        FileAndFolderHelper.DeleteFolder(configItemDir);
                        restoredConfigItem = FileAndFolderHelper.CreateDirectoryInfoWithLongPathName(restoredConfigItem.FullName);
                        output_message += FileAndFolderHelper.CopyAll(restoredConfigItem, configItemDir);
                    }
                    else
                    {
                        _logger.Warn("Could not restore': " + config_item.Name + " for backup restore " + restoredFolderDirInfo.Name);
                    }
                }

                if (config_item.Type == "File")
                {
                    // Files are copied over the live path without deleting first; a missing entry
                    // only logs a warning and adds nothing to the returned text.
                    FileInfo backuprun_file = restoredFolderDirInfo.GetFiles().FirstOrDefault(f => f.Name == config_item.Name);
                    if (backuprun_file != null && backuprun_file.Exists)
                    {
                        output_message += FileAndFolderHelper.CopyFile(backuprun_file, configItemDir);
                    }
                    else
                    {
                        _logger.Warn("Could not restore': " + config_item.Name + " for backup restore " + restoredFolderDirInfo.Name);
                    }
                }
            }
            return output_message;
        }
        //Restores all backup items from an uploaded backup file
        public static string RestoreBackupFile(string fileName, byte[] file_bytes)
        {
            string restore_error = "";
            try
            {
                // Always snapshots first, with no option to skip, and returns the snapshot's text
                // unchanged if it is not empty.
                string snapShotStatus = CreateSnapShotBeforeRestore(fileName);
                if (!string.IsNullOrEmpty(snapShotStatus))
                {
                    return snapShotStatus;
                }
                string restoringFromFolderPath = FileAndFolderHelper.GetTempPath();
                _logger.Debug("Creating 'restoring from folder': " + restoringFromFolderPath + " for backup restore");

                Directory.CreateDirectory(restoringFromFolderPath);
                DirectoryInfo restoredFolderDirInfo = FileAndFolderHelper.CreateDirectoryInfoWithLongPathName(restoringFromFolderPath);

                // The upload is written inside the temporary folder under its given name and then
                // extracted into that same folder, next to the zip itself.
                string file_path = FileAndFolderHelper.GetPathInsideFolder(restoredFolderDirInfo.FullName, fileName);
                File.WriteAllBytes(file_path, file_bytes);

                FileAndFolderHelper.ExtractLongFolderZipFiles(ZipFile.OpenRead(file_path), restoringFromFolderPath);
                // Restores against every item the database lists, not one backup's items, matching
                // entries in the upload by Name.
                restore_error = CopyConfigItems(_backupsDB.GetAllBackupItems(), restoredFolderDirInfo, restore_error);
                _logger.Debug("Deleting 'restoring from' folder: " + restoredFolderDirInfo.FullName);
                FileAndFolderHelper.DeleteFolder(restoredFolderDirInfo);
                return restore_error;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the snapshot or an unreadable zip, ends here
                // and its message is returned.
                _logger.Error(ex.Message);
                restore_error += ex.Message;
            }
            return restore_error;
        }

        /// <summary>
        /// Configures all the scheduled jobs for running backups
        /// </summary>
        /// <returns></returns>
        public async void ConfigureQuartz()
        {
            var configuration = new NameValueCollection
            {
                { "quartz.serializer.type", "binary" }
            };

            StdSchedulerFactory factory = new StdSchedulerFactory(configuration);

            // Being async void, the method returns to its caller at the first await, so _scheduler
            // may still be null or not started right after ConfigureQuartz returns.
            _scheduler = await factory.GetScheduler();
            await _scheduler.Start();
            foreach (Backup backup in _backupsDB.GetAllBackups())
            {
                // Backups without a daily, weekly or monthly schedule get no job.
                if (BackupHasSchedule(backup))
                {
                    CreateBackupScheduleJob(backup);
                }
            }
        }

        /// <summary>
        /// Gets status for all backups checks any have failed, gives total space used and a count of backups
        /// </summary>
        public BackupStatus GetBackupStatus()
        {
            List<Backup> backups = _backupsDB.GetAllBackups();
            BackupStatus backupStatus = new BackupStatus();
            // With no backups the result keeps all its default values.
            if (backups.Any())
            {
                List<Backup> error_backups = backups.FindAll(b => !b.LastRunSuccessful);
                DateTimeOffset lastCompletedBackups = backups.Max(backup => backup.LastCompleted);
                // Lazily evaluated; GetBackupStorageInfo runs for each backup when the sum below
                // enumerates it, checking every run archive on disk.
                var backupStorageInfos = backups.Select(b => GetBackupStorageInfo(b));

                backupStatus.DatabaseFileSize = new FileInfo(_settings.BackupsDatabasePath).Length;
                backupStatus.FoldersSize = ServerSettings.CalculateDirectorySize(ServerSettings.BackupFolderPath);
                // FoldersSize ends as the total size of run archives found on disk for all
                // backups, as summed by GetBackupStorageInfo.
                backupStatus.FoldersSize = backupStorageInfos.Select(si => si.TotalBackupsRestoreSize).Sum();
                backupStatus.Errors = error_backups.Count();
                backupStatus.NumberOfBackups = backups.Count();
                backupStatus.MostRecentRunDateTime = lastCompletedBackups;
            }
            return backupStatus;
        }

        /// <summary>
        /// Gets the configuration of storage for a specific backup
        /// </summary>
        /// <param name="backup"></param>
        /// <returns></returns>
        public BackupStorageInfo GetBackupStorageInfo(Backup backup)
        {
            BackupStorageInfo backupStorageInfo = new BackupStorageInfo();
            backupStorageInfo.DriveAvailableFreeSpace = 0;

            // Paths starting with two backslashes are network shares, for which no free space is
            // read, so it stays 0; local paths use the free space of the drive at the directory's
            // root.
            if (!backup.Location.StartsWith(@"\\"))
            {
                DirectoryInfo backupDirInfo = new DirectoryInfo(backup.Location);
                DriveInfo backupDriveInfo = new DriveInfo(backupDirInfo.Root.FullName);
                backupStorageInfo.DriveAvailableFreeSpace = backupDriveInfo.AvailableFreeSpace;
            }
            // The count includes runs whose archive is gone, while the size only adds archives
            // that still exist: 3 runs with one deleted zip and the others 10 and 20 bytes give a
            // count of 3 and a size of 30.
            List<BackupRun> backupRuns = _backupsDB.GetBackupRuns(backup.ID);
            backupStorageInfo.TotalBackupRestoreCount = backupRuns.Count();
            backupStorageInfo.TotalBackupsRestoreSize = 0;
            foreach (BackupRun backupRun in backupRuns)
            {
                FileInfo finfo = new FileInfo(Path.Combine(backup.Location, backupRun.FileName));
                if (finfo.Exists)
                {
                    backupStorageInfo.TotalBackupsRestoreSize += finfo.Length;
                }
            }
            return backupStorageInfo;
        }

        /// <summary>
        /// Creates, schedules and registers quartz jobs with current scheduler
        /// </summary>
        /// <param name="backup"></param>
        public static async void CreateBackupScheduleJob(Backup backup)
        {
            _logger.Debug("Creating backup schedule:" + backup.Name);
            // Job and trigger identities include NextRun, so each planned run time is a separate
            // job, and the CheckExists test stops the same backup and time being registered twice.
            string backupID = backup.ID + "|" + backup.NextRun.ToString();
            IJobDetail job = JobBuilder.Create<BackupJob>()
                .WithIdentity("backupID" + backupID, "Backups") 
                .UsingJobData("BackupID", backupID)
                .Build();

            // A trigger with only StartAt fires once; repetition comes from Run scheduling the
            // next job afterwards.
            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity("BackupTrigger" + backupID, "Backups")
                .StartAt(backup.NextRun)
                .Build();

            if (!await _scheduler.CheckExists(job.Key))
            {
                await _scheduler.ScheduleJob(job, trigger);
            }
        }

        /// <summary>
        /// Removes the scheduled backup from quartz
        /// </summary>
        /// <param name="backup"></param>
        public static async void RemoveBackupScheduleJob(Backup backup)
        {
            _logger.Debug("Removing backup schedule:" + backup.Name);
            // Rebuilds the key from the backup's current NextRun, so it only finds the job
            // registered for that exact time; a job created for an earlier NextRun is not matched.
            string backupID = backup.ID + "|" + backup.NextRun.ToString();
            IJobDetail job = JobBuilder.Create<BackupJob>()
                .WithIdentity("backupID" + backupID, "Backups")
                .UsingJobData("BackupID", backupID)
                .Build();

            if (await _scheduler.CheckExists(job.Key))
            {
                await _scheduler.DeleteJob(job.Key);
            }
        }

        /// <summary>
        /// Determines if a backup has a schedule
        /// </summary>
        /// <param name="backup"></param>
        /// <returns></returns>
        public static bool BackupHasSchedule(Backup backup)
        {
            BackupSchedule backupSchedule = _backupsDB.ConvertJsonBackupScheduleConfig(backup.ScheduleConfigurationJSON);
            // A schedule with none of Daily, Weekly or Monthly set, or JSON that parses to null,
            // counts as unscheduled.
            return backupSchedule != null && (backupSchedule.Daily != null || backupSchedule.Weekly != null || backupSchedule.Monthly != null);
        }

        /// <summary>
        /// Sends email report about a backup to given notification email address
        /// </summary>
        /// <param name="backup"></param>
        /// <param name="backupRun"></param>
        /// <returns>True if the email sent</returns>
        private static bool SendBackupEmail(Backup backup, BackupRun backupRun)
        {
            _logger.Debug("Sending backup notification email: " + backup.Name + " to " + backup.NotificationEmailAddress);
            // Guards again so the method can be called on its own; with no address it reports
            // false without building a message.
            if (!string.IsNullOrEmpty(backup.NotificationEmailAddress))
            {
                EmailMessage message = new EmailMessage(_settings)
                {
                    IsBodyHtml = true,
                    Body = CreateEmailBodyText(backup, backupRun),
                    Subject = CreateEmailSubjectText(backup, backupRun)
                };
                return message.SendBackupEmail(backup.NotificationEmailAddress);
            }
            return false;
        }

        /// <summary>
        /// Creates the email body html text for the email notification
        /// </summary>
        /// <param name="backup"></param>
        /// <param name="backupRun"></param>
        /// <returns>An html string body of the email</returns>
        private static string CreateEmailBodyText(Backup backup, BackupRun backupRun)
        {
            StringBuilder bodyBuilder = new StringBuilder();
            // Errors and output are split on the pipe separators, each piece becoming its own
            // paragraph: 'a does not exist. | b does not exist. ' yields two paragraphs.
            if (backupRun.Errors.Length > 0)
            {
                bodyBuilder.AppendLine("<h3>Errors occurred in " + backup.Name + "</h3>");
                string[] errors = backupRun.Errors.Split('|');
                foreach (string em in errors)
                {
                    bodyBuilder.AppendLine("<p>" + em + "</p>");
                }
            }
            else
            {
                bodyBuilder.AppendLine("<h3>The backup '" + backup.Name + "' has run successfully</h3>");
                string[] outputs = backupRun.Output.Split('|');
                foreach (string output in outputs)
                {
                    bodyBuilder.AppendLine("<p>" + output + "</p>");
                }
            }
            bodyBuilder.AppendLine("<p>Backup up items</p><ul>");
            // Lists the items parsed from the saved JSON by their DisplayName.
            foreach (BackupItem item in _backupsDB.ConvertJsonBackupItems(backup.ConfigurationJSON))
            {
                bodyBuilder.AppendLine("<li>" + item.DisplayName + "</li>");
            }
            bodyBuilder.AppendLine("</ul>");
            // Times are converted to the server's local time zone for display.
            bodyBuilder.AppendLine(string.Format("<p>Backup run: {0}</p>", backupRun.Created.ToLocalTime()));
            if (BackupHasSchedule(backup))
            {
                bodyBuilder.AppendLine(string.Format("<p>Next scheduled time: {0}</p>", backup.NextRun.ToLocalTime()));
            }
            else
            {
                bodyBuilder.AppendLine("<p>The backup '" + backup.Name + "' is not scheduled and must be run manually.</p>");
            }

            return bodyBuilder.ToString();
        }

        /// <summary>
        /// Creates a text string for the sending of backup email notifications
        /// </summary>
        /// <param name="backup"></param>
        /// <param name="backupRun"></param>
        /// <returns></returns>
        private static string CreateEmailSubjectText(Backup backup, BackupRun backupRun)
        {
            // Same test as the body: any error text selects the problem subject.
            if (backupRun.Errors.Length > 0)
            {
                return "Problems running backup: " + backup.Name;
            }
            else
            {
                return "PriraTor Authority Backup " + backup.Name + " has run successfully";
            }
        }

        /// <summary>
        /// Given a backup name, it will add the date and time to the name of the backup to prevent backup clashes
        /// </summary>
        /// <param name="backup_name"></param>
        /// <returns></returns>
        private static string CreateArchiveFolderName(string backup_name)
        {
            // Uses local time to the second, so two runs of the same backup within one second get
            // the same folder name.
            return DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + " " + backup_name;
        }

        //Class for BackupJob quartz - used to kickoff the running of a backup in the scheduler, rather than the run button on UI
        public class BackupJob : IJob
        {
            /// <summary>
            /// Named like the 'BackupID' job data key set in CreateBackupScheduleJob, whose value
            /// has the form 'ID|NextRun'.
            /// </summary>
            public string BackupID { private get; set; }

            //BackupID is the ID from call to CreateBackupScheduleJob
            public async Task Execute(IJobExecutionContext context)
            {
                JobKey key = context.JobDetail.Key;
                JobDataMap dataMap = context.JobDetail.JobDataMap;

                BackupService._backupsDB.GetBackup(this.BackupID);
                BackupService._logger.Debug($"Executing instance {key} of BackupID: {this.BackupID}");
                // Passes the full 'ID|NextRun' value; Run splits off the ID, and the job completes
                // only after the awaited run finishes.
                await BackupService.Run(BackupID);
            }
        }
    }
}
