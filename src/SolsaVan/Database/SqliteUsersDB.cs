/*
 * Looks up one sign-in account by user name in the SQLite Users table and maps the row into a
 * User. A single connection opens on the first query and stays open for later lookups until
 * Dispose closes it. Read errors are logged and not thrown, so callers get null both when no row
 * matches and when the query fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using NLog;
using PriraTor.AuthorityServer.Contracts.Models;

namespace SolsaVan.Database
{
    /// <summary>
    /// The users who may sign in, in the Users table of the Authority database
    /// </summary>
    public class SqliteUsersDB : IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public const string PASSWORD_HASH_KEY = "PriraTor Authority Server";
        private readonly string _connectionString;
        private SqliteConnection _connection;

        /// <summary>
        /// Opens the connection lazily on first access and reuses it for every later command.
        /// </summary>
        private SqliteConnection Connection
        {
            get
            {
                if (_connection == null)
                {
                    _logger.Debug("Opening users database connection");
                    _connection = new SqliteConnection(_connectionString);
                    _connection.Open();
                }
                return _connection;
            }
        }

        public SqliteUsersDB(string connection_string)
        {
            _connectionString = connection_string;
        }

        public User FindUser(string username)
        {
            User user = null;

            try
            {
                using (var cmd = Connection.CreateCommand())
                {
                    // COLLATE NOCASE makes the match ignore letter case, so "Admin" finds a row
                    // stored as "admin".
                    cmd.CommandText = "SELECT * FROM Users WHERE Username = @username COLLATE NOCASE";
                    cmd.Parameters.AddWithValue("@username", username);

                    using (var reader = cmd.ExecuteReader())
                    {
                        // Only the first matching row is read, so any further rows with the same
                        // name are ignored.
                        if (reader.Read())
                        {
                            // Missing or NULL columns fall back to defaults: 0, empty strings,
                            // DateTime.MinValue, and an empty tab list; AccessibleTabs "a,,b"
                            // splits to ["a","b"] because empty entries are dropped.
                            user = new User
                            {
                                ID = SqliteUtils.SqlValueToInt32(reader["ID"], 0),
                                Username = SqliteUtils.SqlValueToString(reader["Username"], ""),
                                Password = SqliteUtils.SqlValueToString(reader["Password"], ""),
                                Role = SqliteUtils.SqlValueToString(reader["Role"], ""),
                                AccessibleTabs = SqliteUtils.SqlValueToString(reader["AccessibleTabs"], "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                                Created = SqliteUtils.SqlValueToDateTime(reader["Created"], DateTime.MinValue)
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Because the exception is logged and swallowed, the method then returns null.
                _logger.Error("FindUser: SQL error. {0}", ex.Message);
            }

            return user;
        }

        /// <summary>
        /// Closes the connection only if a lookup opened it.
        /// </summary>
        public void Dispose()
        {
            _connection?.Dispose();
        }
    }
}
