/*
 * Reads and writes per-user named settings through one lazily opened SQLite connection that lives
 * until Dispose. Reads catch and log any error and return an empty list or null, so a failure
 * looks the same as no data. Writes run in a transaction that either commits every change or rolls
 * all of them back, and report the outcome as a bool. SetUserSetting writes through
 * SetUserSettings and then reads the row back with GetUserSetting.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NLog;
using PriraTor.AuthorityServer.Contracts.Models;

namespace SolsaVan.Database
{
    /// <summary>
    /// User settings, in the UserSetting table of the Authority database
    /// </summary>
    public class SqliteUserSettingsDB : IUserSettingsDB, IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly string _connectionString;
        /// <summary>
        /// Shared by every method of this instance and created on first use through Connection, so
        /// construction never touches the database.
        /// </summary>
        private SqliteConnection _connection;

        private SqliteConnection Connection
        {
            get
            {
                if (_connection == null)
                {
                    _logger.Debug("Opening user settings database connection");
                    _connection = new SqliteConnection(_connectionString);
                    _connection.Open();
                }
                return _connection;
            }
        }

        public SqliteUserSettingsDB(string connection_string)
        {
            _connectionString = connection_string;
        }

        /// <summary>
        /// Rows come back sorted by Name; on a SQL error the rows read so far are returned, which
        /// may be none.
        /// </summary>
        public List<UserSetting> GetUserSettings(string username)
        {
            var settings = new List<UserSetting>();

            try
            {
                using (var cmd = Connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM UserSetting WHERE Username = @username ORDER BY Name";
                    cmd.Parameters.AddWithValue("@username", username);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            settings.Add(ReadUserSetting(reader));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("GetUserSettings: SQL error. {0}", ex.Message);
            }

            return settings;
        }

        /// <summary>
        /// Returns null when no row matches or the query fails; if several rows share the name,
        /// only the first one read is used.
        /// </summary>
        public UserSetting GetUserSetting(string username, string setting_name)
        {
            UserSetting setting = null;

            try
            {
                using (var cmd = Connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM UserSetting WHERE Username = @username AND Name = @name";
                    cmd.Parameters.AddWithValue("@username", username);
                    cmd.Parameters.AddWithValue("@name", setting_name);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            setting = ReadUserSetting(reader);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("GetUserSetting: SQL error. {0}", ex.Message);
            }

            return setting;
        }

        /// <summary>
        /// The INSERT sets no ID or Created, so the row is read back to return the values the table
        /// assigned; a failed write returns null without that read.
        /// </summary>
        public UserSetting SetUserSetting(string username, string setting_name, string setting_value)
        {
            return SetUserSettings(username, new List<string> { setting_name }, setting_value) ? GetUserSetting(username, setting_name) : null;
        }

        /// <summary>
        /// An upsert per name inside one transaction: for names A and B where only A exists, A's
        /// value is updated and B is inserted, and any error undoes both. A repeated name is
        /// updated in place on its second pass, and an empty list commits nothing and returns true.
        /// </summary>
        public bool SetUserSettings(string username, List<string> setting_names, string setting_value)
        {
            bool res = false;

            // The connection is opened and the transaction begun outside the try, so a failure
            // there throws to the caller instead of returning false.
            using (var transaction = Connection.BeginTransaction())
            {
                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        foreach (var setting_name in setting_names)
                        {
                            // The same command is reused for every name, so its parameters are
                            // cleared before being added again.
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@username", username);
                            cmd.Parameters.AddWithValue("@name", setting_name);
                            cmd.Parameters.AddWithValue("@value", setting_value);

                            cmd.CommandText = "UPDATE UserSetting SET Value = @value WHERE Username = @username AND Name = @name";
                            // ExecuteNonQuery returns the number of rows changed; zero means this
                            // user has no setting with this name yet.
                            if (cmd.ExecuteNonQuery() == 0)
                            {
                                cmd.CommandText = "INSERT INTO UserSetting (Username, Name, Value) VALUES (@username, @name, @value)";
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    transaction.Commit();
                    res = true;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error setting user settings");
                    transaction.Rollback();
                }
            }

            return res;
        }

        /// <summary>
        /// Returns true only when a row was removed; an unknown ID still commits and returns false.
        /// </summary>
        public bool DeleteUserSetting(string userSettingId)
        {
            bool res = false;

            using (var transaction = Connection.BeginTransaction())
            {
                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = "DELETE FROM UserSetting WHERE ID = @id";
                        cmd.Parameters.AddWithValue("@id", userSettingId);
                        res = cmd.ExecuteNonQuery() > 0;
                    }

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error deleting user setting");
                    transaction.Rollback();
                }
            }

            return res;
        }

        /// <summary>
        /// Reads columns by name from the SELECT * row and passes each converter a fallback of 0,
        /// an empty string or DateTime.MinValue.
        /// </summary>
        private static UserSetting ReadUserSetting(SqliteDataReader reader)
        {
            return new UserSetting
            {
                ID = SqliteUtils.SqlValueToInt32(reader["ID"], 0),
                Username = SqliteUtils.SqlValueToString(reader["Username"], ""),
                Name = SqliteUtils.SqlValueToString(reader["Name"], ""),
                Value = SqliteUtils.SqlValueToString(reader["Value"], ""),
                Created = SqliteUtils.SqlValueToDateTime(reader["Created"], DateTime.MinValue)
            };
        }

        public void Dispose()
        {
            _connection?.Dispose();
        }
    }
}
