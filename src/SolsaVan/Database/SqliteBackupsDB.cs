/*
 * Stores backup definitions and their runs in two SQLite tables and converts their item and
 * schedule settings to and from JSON. Every query goes through one lazily opened connection that
 * lasts until Dispose. Each write runs in its own transaction. On failure it rolls back, logs, and
 * rethrows as an ArgumentException carrying only the message, except in DoMigrations and
 * DeleteBackupRun, which return false. Create and update both go through WriteBackup, which
 * computes NextRun from the schedule, and then read the row back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using NLog;
using PriraTor.AuthorityServer.Contracts.Models;
using PriraTor.AuthorityServer.Contracts.Request;
using SolsaVan.Settings;

namespace SolsaVan.Database
{
    /// <summary>
    /// Backups and their runs, in the Backups database
    /// </summary>
    public class SqliteBackupsDB : IBackupsDB, IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// This is a JSON string rather than a list. Stored in ConfigurationJSON it means all
        /// items, and it is turned into the current item list only when read back.
        /// </summary>
        private const string ALL_ITEMS_JSON = "\"AllItems\"";
        private readonly string _connectionString;
        private SqliteConnection _connection;

        /// <summary>
        /// Opens on first use and keeps the connection for the object's life; every command and
        /// transaction in this class shares it.
        /// </summary>
        private SqliteConnection Connection
        {
            get
            {
                if (_connection == null)
                {
                    _logger.Debug("Opening Backups database connection");
                    _connection = new SqliteConnection(_connectionString);
                    _connection.Open();
                }
                return _connection;
            }
        }

        public SqliteBackupsDB(string connection_string)
        {
            _connectionString = connection_string;
        }

        /// <summary>
        /// Creates both tables if they are absent, in one transaction, so either both are added or
        /// neither is. Errors are logged and give false instead of an exception.
        /// </summary>
        public bool DoMigrations(int migration_number)
        {
            bool res = false;

            using (var transaction = Connection.BeginTransaction())
            {
                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        // Booleans are stored as integer columns. Deleted marks a soft delete
                        // instead of removing the row.
                        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS Backups (
                                                ID VARCHAR(64) PRIMARY KEY NOT NULL,
                                                Name VARCHAR(256) NOT NULL,
                                                Location TEXT NOT NULL,
                                                Deleted INTEGER DEFAULT 0 NOT NULL,
                                                ConfigurationJSON TEXT,
                                                ScheduleConfigurationJSON TEXT,
                                                LastCompleted DATETIME,
                                                LastRunSuccessful INTEGER DEFAULT 0 NOT NULL,
                                                NextRun DATETIME,
                                                NotificationEmailAddress TEXT,
                                                SendSuccessEmails INTEGER DEFAULT 0 NOT NULL,
                                                RunLimit INTEGER DEFAULT 0 NOT NULL,
                                                Created DATETIME DEFAULT CURRENT_TIMESTAMP NOT NULL)";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS BackupRuns (
                                                ID VARCHAR(64) PRIMARY KEY NOT NULL,
                                                BackupId VARCHAR(64) NOT NULL,
                                                Errors TEXT,
                                                Output TEXT,
                                                FileName TEXT,
                                                Created DATETIME DEFAULT CURRENT_TIMESTAMP NOT NULL)";
                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();
                    res = true;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error creating backup tables");
                    transaction.Rollback();
                }
            }

            return res;
        }

        public List<Backup> GetAllBackups()
        {
            // Soft-deleted rows are left out here. This query has no @id, so the null id is only
            // bound as empty text that the SQL never references.
            return ReadBackups("SELECT * FROM Backups WHERE Deleted = 0 ORDER BY Created", null);
        }

        public Backup GetBackup(string backupID)
        {
            // There is no Deleted filter, so a soft-deleted backup is still found by its ID; a
            // missing ID gives null.
            return ReadBackups("SELECT * FROM Backups WHERE ID = @id", backupID).FirstOrDefault();
        }

        public Backup CreateBackup(BackupRequest backupRequest)
        {
            // The ID is a new GUID string made here, not by the database.
            var backup = new Backup { ID = Guid.NewGuid().ToString() };
            WriteBackup(backup, backupRequest, @"INSERT INTO Backups (ID, Name, Location, ConfigurationJSON, ScheduleConfigurationJSON, NextRun, NotificationEmailAddress, SendSuccessEmails, RunLimit)
                                                 VALUES (@id, @name, @location, @configuration, @schedule, @next_run, @email, @send_success, @run_limit)");
            // The row is read back so that columns left to their defaults, such as Created and
            // Deleted, are filled in the returned object.
            return GetBackup(backup.ID);
        }

        public Backup UpdateBackup(UpdateBackupRequest updateBackupRequest)
        {
            // An unknown ID throws before anything is written. The stored backup supplies the ID
            // for the WHERE clause.
            var backup = GetBackup(updateBackupRequest.Id) ?? throw new ArgumentException("No such backup: " + updateBackupRequest.Id);
            WriteBackup(backup, updateBackupRequest, @"UPDATE Backups SET Name = @name, Location = @location, ConfigurationJSON = @configuration,
                                                       ScheduleConfigurationJSON = @schedule, NextRun = @next_run, NotificationEmailAddress = @email,
                                                       SendSuccessEmails = @send_success, RunLimit = @run_limit WHERE ID = @id");
            return GetBackup(backup.ID);
        }

        /// <summary>
        /// Shared by create and update: the SQL given may use any of the parameter names bound
        /// here, and all of them are bound every time.
        /// </summary>
        private void WriteBackup(Backup backup, BackupRequest request, string sql)
        {
            // This is set on the backup first because GetNextRunTime reads the schedule from the
            // backup, not from the request.
            backup.ScheduleConfigurationJSON = ConvertBackupScheduleConfigToJson(request.Schedule);
            var next_run = GetNextRunTime(backup);

            using (var transaction = Connection.BeginTransaction())
            {
                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = sql;
                        cmd.Parameters.AddWithValue("@id", backup.ID);
                        // Name must not be null, since it is trimmed. A null Location falls back
                        // to the server's backup folder, and a null email is stored as empty text.
                        cmd.Parameters.AddWithValue("@name", request.Name.Trim());
                        cmd.Parameters.AddWithValue("@location", request.Location ?? ServerSettings.BackupFolderPath);
                        // Null items are stored as the all-items marker.
                        cmd.Parameters.AddWithValue("@configuration", ConvertBackupItemsToJson(request.Items));
                        cmd.Parameters.AddWithValue("@schedule", backup.ScheduleConfigurationJSON);
                        cmd.Parameters.AddWithValue("@next_run", next_run);
                        cmd.Parameters.AddWithValue("@email", request.NotificationEmailAddress ?? "");
                        cmd.Parameters.AddWithValue("@send_success", SqliteUtils.BooleanToSqlValue(request.SendSuccessEmails));
                        cmd.Parameters.AddWithValue("@run_limit", request.RunLimit);
                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error writing backup '{0}'", request.Name);
                    transaction.Rollback();
                    throw new ArgumentException(ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes LastCompleted, LastRunSuccessful and NextRun exactly as they are set on the
        /// backup. It does not compute the next run, so the caller sets NextRun first, for example
        /// from GetNextRunTime.
        /// </summary>
        public Backup UpdateBackupRunTime(Backup backup)
        {
            using (var transaction = Connection.BeginTransaction())
            {
                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = "UPDATE Backups SET LastCompleted = @last_completed, LastRunSuccessful = @last_run_successful, NextRun = @next_run WHERE ID = @id";
                        cmd.Parameters.AddWithValue("@id", backup.ID);
                        cmd.Parameters.AddWithValue("@last_completed", backup.LastCompleted);
                        cmd.Parameters.AddWithValue("@last_run_successful", SqliteUtils.BooleanToSqlValue(backup.LastRunSuccessful));
                        cmd.Parameters.AddWithValue("@next_run", backup.NextRun);
                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error updating backup run time");
                    transaction.Rollback();
                    throw new ArgumentException(ex.Message);
                }
            }

            return backup;
        }

        /// <summary>
        /// This is a soft delete: the row and its runs stay. An unknown ID changes nothing and
        /// raises no error.
        /// </summary>
        public void DeleteBackup(string backupID)
        {
            using (var transaction = Connection.BeginTransaction())
            {
                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = "UPDATE Backups SET Deleted = 1 WHERE ID = @id";
                        cmd.Parameters.AddWithValue("@id", backupID);
                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error deleting backup");
                    transaction.Rollback();
                    throw new ArgumentException(ex.Message);
                }
            }
        }

        /// <summary>
        /// The ID is generated here and written back to the given object, which is then returned.
        /// Created comes from the caller rather than the column default, and null text fields are
        /// stored as empty strings.
        /// </summary>
        public BackupRun CreateBackupRun(BackupRun backupRun)
        {
            backupRun.ID = Guid.NewGuid().ToString();

            using (var transaction = Connection.BeginTransaction())
            {
                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = "INSERT INTO BackupRuns (ID, BackupId, Errors, Output, FileName, Created) VALUES (@id, @backup_id, @errors, @output, @file_name, @created)";
                        cmd.Parameters.AddWithValue("@id", backupRun.ID);
                        cmd.Parameters.AddWithValue("@backup_id", backupRun.BackupId);
                        cmd.Parameters.AddWithValue("@errors", backupRun.Errors ?? "");
                        cmd.Parameters.AddWithValue("@output", backupRun.Output ?? "");
                        cmd.Parameters.AddWithValue("@file_name", backupRun.FileName ?? "");
                        cmd.Parameters.AddWithValue("@created", backupRun.Created);
                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error adding backup run");
                    transaction.Rollback();
                    throw new ArgumentException(ex.Message);
                }
            }

            return backupRun;
        }

        public List<BackupRun> GetBackupRuns(string backupID)
        {
            // An unknown backup ID gives an empty list; otherwise runs come oldest first.
            return ReadBackupRuns("SELECT * FROM BackupRuns WHERE BackupId = @id ORDER BY Created", backupID);
        }

        public BackupRun GetBackupRun(string backupRunID)
        {
            // Unlike GetBackup, a missing run throws instead of returning null.
            return ReadBackupRuns("SELECT * FROM BackupRuns WHERE ID = @id", backupRunID).FirstOrDefault()
                   ?? throw new ArgumentException("No such backup run: " + backupRunID);
        }

        /// <summary>
        /// Returns true only when a row was removed. A missing ID gives false, and so does an
        /// error, which is also logged and rolled back.
        /// </summary>
        public bool DeleteBackupRun(BackupRun backupRun)
        {
            bool res = false;

            using (var transaction = Connection.BeginTransaction())
            {
                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = "DELETE FROM BackupRuns WHERE ID = @id";
                        cmd.Parameters.AddWithValue("@id", backupRun.ID);
                        res = cmd.ExecuteNonQuery() > 0;
                    }

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error deleting backup run");
                    transaction.Rollback();
                }
            }

            return res;
        }

        /// <summary>
        /// The server's own data: the settings file, the databases, and the license pool, config profile and certificate folders
        /// </summary>
        public List<BackupItem> GetAllBackupItems()
        {
            // The list is built anew on each call from a new ServerSettings, so it reflects
            // whatever paths that object yields at that moment.
            var settings = new ServerSettings();
            var items = new List<BackupItem>
            {
                CreateBackupItem("File", settings.ConfigFilePath, "Settings file"),
                CreateBackupItem("File", settings.DatabasePath, "Authority database"),
                CreateBackupItem("File", settings.AuditDatabasePath, "Audit database"),
                CreateBackupItem("File", settings.LineItemsDatabasePath, "Line items database"),
                CreateBackupItem("Folder", settings.PoolDataPath, "License pools"),
                CreateBackupItem("Folder", settings.ConfigProfileRoot, "Config profiles"),
                CreateBackupItem("Folder", ServerSettings.CertificateFolderPath, "Certificates")
            };
            return items;
        }

        private static BackupItem CreateBackupItem(string type, string path, string display_name)
        {
            // Name is the last segment of the path. ConvertBackupItemsToJson matches requests
            // against it and against the full path.
            return new BackupItem { Type = type, Path = path, Name = Path.GetFileName(path), DisplayName = display_name };
        }

        /// <summary>
        /// The JSON of the chosen items, by name or path; "AllItems" chooses all, as they are when the backup runs
        /// </summary>
        public string ConvertBackupItemsToJson(List<string> items)
        {
            // Either a null list or an AllItems entry gives the all-items marker, whatever else
            // the list holds.
            if (items == null || items.Contains("AllItems"))
            {
                return ALL_ITEMS_JSON;
            }
            // Only known items are kept, matched by last path segment or by full path. Display
            // names such as Audit database do not match, and unknown entries are dropped, so the
            // result can be an empty JSON list.
            return JsonConvert.SerializeObject(GetAllBackupItems().Where(item => items.Contains(item.Name) || items.Contains(item.Path)).ToList());
        }

        public List<BackupItem> ConvertJsonBackupItems(string itemsJSON)
        {
            // Any JSON containing the text AllItems counts as the marker. The list then comes from
            // GetAllBackupItems at this moment, not from what was stored.
            if (ConfigurationJSONIsAllItems(itemsJSON))
            {
                return GetAllBackupItems();
            }
            // Null is passed to the deserializer as empty text, and a null result gives an empty
            // list.
            return JsonConvert.DeserializeObject<List<BackupItem>>(itemsJSON ?? "") ?? new List<BackupItem>();
        }

        public bool ConfigurationJSONIsAllItems(string configurationJSON)
        {
            return configurationJSON != null && configurationJSON.Contains("AllItems");
        }

        public BackupSchedule ConvertJsonBackupScheduleConfig(string config)
        {
            // Null or empty JSON gives a null schedule, and ConvertBackupScheduleConfigToJson
            // turns a null schedule into empty text, so the two round-trip.
            return string.IsNullOrEmpty(config) ? null : JsonConvert.DeserializeObject<BackupSchedule>(config);
        }

        public string ConvertBackupScheduleConfigToJson(BackupSchedule config)
        {
            return config == null ? "" : JsonConvert.SerializeObject(config);
        }

        /// <summary>
        /// The earliest next time (the schedules are in local time; the result in UTC, as read back from the database, so that
        /// the Quartz job names built from NextRun match) among the daily, weekly and monthly schedules set; DateTime.MinValue when none is
        /// </summary>
        public DateTime GetNextRunTime(Backup backup)
        {
            var schedule = ConvertJsonBackupScheduleConfig(backup.ScheduleConfigurationJSON);
            var now = DateTime.Now;
            var today = now.Date;
            var next_times = new List<DateTime>();

            if (schedule?.Daily != null)
            {
                // Daily gives today at the set time, or tomorrow when that time is not after now.
                // For example, at 10:00 with a 02:00 time, this gives 02:00 tomorrow.
                var next = today + schedule.Daily.Time;
                next_times.Add(next > now ? next : next.AddDays(1));
            }
            if (schedule?.Weekly != null)
            {
                // Counts days ahead to the set weekday, from 0 to 6, with Weekly.Day taken as
                // numbered like DayOfWeek, where Sunday is 0. On a Wednesday (3) for Monday (1),
                // (1 - 3 + 7) % 7 is 5. When the weekday is today but the time has passed, a week
                // is added.
                var next = today.AddDays(((int)schedule.Weekly.Day - (int)today.DayOfWeek + 7) % 7) + schedule.Weekly.Time;
                next_times.Add(next > now ? next : next.AddDays(7));
            }
            if (schedule?.Monthly != null)
            {
                // The set day is capped at the month's length, so day 31 gives the 30th in a
                // 30-day month and the 28th or 29th in February. If this month's time has passed,
                // next month's is used.
                DateTime MonthlyTime(DateTime month) => month.AddDays(Math.Min(schedule.Monthly.Day, DateTime.DaysInMonth(month.Year, month.Month)) - 1) + schedule.Monthly.Time;
                var this_month = new DateTime(today.Year, today.Month, 1);
                var next = MonthlyTime(this_month);
                next_times.Add(next > now ? next : MonthlyTime(this_month.AddMonths(1)));
            }

            // The earliest candidate is converted from local time to UTC before it is returned.
            return next_times.Count > 0 ? next_times.Min().ToUniversalTime() : DateTime.MinValue;
        }

        private List<Backup> ReadBackups(string sql, string id)
        {
            var backups = new List<Backup>();

            using (var cmd = Connection.CreateCommand())
            {
                cmd.CommandText = sql;
                // Every query gets an @id parameter, with null bound as empty text, even when its
                // SQL does not use it.
                cmd.Parameters.AddWithValue("@id", id ?? "");

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each column goes through SqliteUtils with a default for NULL: empty
                        // strings, false, 0, and minimum dates for the date columns.
                        backups.Add(new Backup
                        {
                            ID = SqliteUtils.SqlValueToString(reader["ID"], ""),
                            Name = SqliteUtils.SqlValueToString(reader["Name"], ""),
                            Location = SqliteUtils.SqlValueToString(reader["Location"], ""),
                            Deleted = SqliteUtils.SqlValueToBoolean(reader["Deleted"], false),
                            ConfigurationJSON = SqliteUtils.SqlValueToString(reader["ConfigurationJSON"], ""),
                            ScheduleConfigurationJSON = SqliteUtils.SqlValueToString(reader["ScheduleConfigurationJSON"], ""),
                            LastCompleted = SqliteUtils.SqlValueToDateTime(reader["LastCompleted"], DateTimeOffset.MinValue.UtcDateTime),
                            LastRunSuccessful = SqliteUtils.SqlValueToBoolean(reader["LastRunSuccessful"], false),
                            NextRun = SqliteUtils.SqlValueToDateTime(reader["NextRun"], DateTimeOffset.MinValue.UtcDateTime),
                            NotificationEmailAddress = SqliteUtils.SqlValueToString(reader["NotificationEmailAddress"], ""),
                            SendSuccessEmails = SqliteUtils.SqlValueToBoolean(reader["SendSuccessEmails"], false),
                            RunLimit = SqliteUtils.SqlValueToInt32(reader["RunLimit"], 0),
                            Created = SqliteUtils.SqlValueToDateTime(reader["Created"], DateTime.MinValue)
                        });
                    }
                }
            }

            return backups;
        }

        private List<BackupRun> ReadBackupRuns(string sql, string id)
        {
            var runs = new List<BackupRun>();

            using (var cmd = Connection.CreateCommand())
            {
                cmd.CommandText = sql;
                // Here the id is bound as given, without the empty-text fallback that ReadBackups
                // uses.
                cmd.Parameters.AddWithValue("@id", id);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        runs.Add(new BackupRun
                        {
                            ID = SqliteUtils.SqlValueToString(reader["ID"], ""),
                            BackupId = SqliteUtils.SqlValueToString(reader["BackupId"], ""),
                            Errors = SqliteUtils.SqlValueToString(reader["Errors"], ""),
                            Output = SqliteUtils.SqlValueToString(reader["Output"], ""),
                            FileName = SqliteUtils.SqlValueToString(reader["FileName"], ""),
                            Created = SqliteUtils.SqlValueToDateTime(reader["Created"], DateTime.MinValue)
                        });
                    }
                }
            }

            return runs;
        }

        public void Dispose()
        {
            // Closes the connection only if one was opened.
            _connection?.Dispose();
        }
    }
}
