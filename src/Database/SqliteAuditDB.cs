/*
 * Keeps an SQLite audit log of license requests and builds reports from it. AddLicenseRequestLog
 * writes one row per server request into the LicenseRequestLog table, which DoMigrations creates.
 * GetLicenseLogReport and GetLicenseLogStatistics read rows in a date window and pair CONNECT rows
 * with later DISCONNECT rows to work out sessions, looking up seat counts and pool names in the
 * licensing database. GetReportCSV renders the first report as text. Every write and most reads
 * first call RemoveOldAuditRecords, which deletes rows older than the configured number of months.
 * Each call opens and disposes its own connection, so no connection is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PriraTor.AuthorityServer.Contracts.Models;
using PriraTor.AuthorityServer.Contracts.Request;
using PriraTor.Primitives.Extensions;
using SolsaVan.Licensing;
using SolsaVan.Settings;
using Newtonsoft.Json;
using NLog;
using SolsaVan.Database;
using Newtonsoft.Json.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace PriraTor.AuthorityServer.Database
{
    /// <summary>
    /// Each operation opens a fresh connection from the stored connection string. All reads and
    /// writes go to the single LicenseRequestLog table.
    /// </summary>
    public class SqliteAuditDB : IAuditDB
    {
        /// <summary>
        /// Kept only to open new connections in GetConnection; no connection object is held between
        /// calls.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Used only by the report methods, to find a license file's seat count and the pool that
        /// uses that file.
        /// </summary>
        private readonly ILicensingDB _licenseDB;

        /// <summary>
        /// Static, so one logger is shared by every instance.
        /// </summary>
        static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        ///     Get the SQLite connection
        /// </summary>
        /// <returns></returns>
        private SqliteConnection GetConnection()
        {
            // Each call opens a new connection, and the caller must dispose it; every caller here
            // wraps it in a using block.
            _logger.Debug("Opening Audit database connection");
            var conn = new SqliteConnection(_connectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        ///     Creates a new instance of the <see cref="SqliteAuditDB" /> class
        /// </summary>
        /// <param name="connection_string">Database connection string</param>
        /// <param name="license_db">database that store the license logger</param>
        public SqliteAuditDB(string connection_string, ILicensingDB license_db)
        {
            _licenseDB = license_db;
            _connectionString = connection_string;
        }

        /// <summary>
        /// Checks for the table only when migration_number is 1120 or more. Below that, tableExists
        /// stays false and the table is dropped and recreated, which removes any rows already in
        /// it. Returns true when nothing needs doing, otherwise the result of the table creation.
        /// </summary>
        public bool DoMigrations(int migration_number)
        {
            var retVal = true;
            var tableExists = false;
            if (migration_number >= 1120)
                using (var conn = GetConnection()) tableExists = SqliteUtils.TableExists(conn, "LicenseRequestLog");
            if(retVal && !tableExists)
            {
                // retVal is always true here, so the result is that of the table creation alone.
                retVal &= CreateLicenseRequestLogTables();
            }
            return retVal;
        }

        /// <summary>
        ///     Create the logging database if it doesn't exist.
        ///     Only needs to be called once at startup.
        /// </summary>
        /// <returns>True if the database was migrated, otherwise false</returns>
        
        private bool CreateLicenseRequestLogTables()
        {
            // Stays false unless the commit succeeds. Errors are logged and reported through this
            // value, not thrown.
            var retVal = false;

            _logger.Info("Creating license request log database tables");
            using (var conn = GetConnection())
            {
                // SQLite DDL is transactional, so the DROP and CREATE succeed or fail together. A
                // rollback leaves the previous table in place.
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = trans;

                            // The existing table and all its rows are dropped before the fresh one
                            // is created.
                            command.CommandText = "DROP TABLE IF EXISTS LicenseRequestLog";
                            command.ExecuteNonQuery();

                            // ID is INTEGER PRIMARY KEY, so SQLite assigns it on insert. Created
                            // defaults to CURRENT_TIMESTAMP, which AddLicenseRequestLog relies on
                            // because it never supplies that column. ErrorModelType and ErrorModel
                            // are the only columns that allow NULL.
                            command.CommandText = @"CREATE TABLE IF NOT EXISTS LicenseRequestLog ( 
                                                ID INTEGER PRIMARY KEY NOT NULL, 
                                                Action TEXT NOT NULL, 
                                                Message TEXT NOT NULL, 
                                                DomainName TEXT NOT NULL, 
                                                MachineName TEXT NOT NULL, 
                                                SeatNumber INTEGER DEFAULT 0 NOT NULL,
                                                UserName TEXT NOT NULL, 
                                                LicenseFileName TEXT NOT NULL, 
                                                LicensePoolName TEXT NOT NULL,
                                                Success INTEGER DEFAULT 0 NOT NULL,
                                                AlreadyConnected INTEGER DEFAULT 0 NOT NULL,
                                                ErrorModelType TEXT,
                                                ErrorModel TEXT,
                                                Created DATETIME DEFAULT CURRENT_TIMESTAMP NOT NULL)";

                            command.ExecuteNonQuery();
                        }
                        trans.Commit();
                        retVal = true;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error creating license request log database table");
                        // Rolls back whatever the transaction holds, so a failure never leaves the
                        // table dropped without being recreated.
                        trans.Rollback();
                    }

                }
            }
            return retVal;
        }
        /// <summary>
        /// Prunes old rows first, then reports the audit database file size and the log folder
        /// size. FileInfo.Length throws FileNotFoundException when the configured audit database
        /// path does not exist.
        /// </summary>
        public AuditStatus GetAuditStatus()
        {
            // Settings are read anew on every call, so a changed path takes effect on the next
            // call.
            var settings = new ServerSettings();
            RemoveOldAuditRecords();
            return new AuditStatus()
            {
                AuditDatabaseFileSize = new FileInfo(settings.AuditDatabasePath).Length,
                LogsFolderSize = ServerSettings.CalculateDirectorySize(settings.LogFolderPath)
            };
        }

        /// <summary>
        /// Returns every row, newest first. Unlike the report methods, it does not prune old rows
        /// first.
        /// </summary>
        public IList<LicenseRequestLog> GetAllLicenseRequestLog()
        {
            var licenseRequestLog = new List<LicenseRequestLog>();
            try
            {
                using (var conn = GetConnection())
                {
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = "SELECT * FROM LicenseRequestLog";
                        command.CommandText += " ORDER BY Created DESC";

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                licenseRequestLog.Add(ExtractLicenseRequestLogFromSQLite(reader));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged; the rethrow keeps the original stack trace
                // for the caller.
                _logger.Error("GetAllLicenseRequestLog: SQL error. {0}", e.Message);
                throw;
            }
            return licenseRequestLog;
        }
        /// <summary>
        /// Turns the raw rows in the request's date window into one report line per session or
        /// failed attempt. A successful CONNECT becomes a CONNECTION line and absorbs its matching
        /// DISCONNECT and any already-connected reconnects. Any other non-DISCONNECT row becomes an
        /// ONHOLD or ERROR line that absorbs the following attempts up to the next CONNECT.
        /// Absorbed rows are tracked by ID so they produce no line of their own.
        /// </summary>
        public List<LicenseRequestLogReportLine> GetLicenseLogReport(LicenseReportRequest request)
        {
            RemoveOldAuditRecords();

            var startDate = request.StartDate;
            var endDate = request.EndDate;            
            var licenseLog = new List<LicenseRequestLog>();            
            var retVal = new List<LicenseRequestLogReportLine>();

            // Select records for timeframe
            using (var conn = GetConnection())
            {
                using (var command = conn.CreateCommand())
                {
                    // BETWEEN is inclusive at both ends. The query has no ORDER BY, so every later
                    // FirstOrDefault picks the first match in the order SQLite returns rows.
                    command.CommandText = "SELECT * FROM  LicenseRequestLog WHERE Created BETWEEN @startDate AND @endDate";
                    command.Parameters.AddWithValue("@startDate", startDate);
                    command.Parameters.AddWithValue("@endDate", endDate);

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            licenseLog.Add(ExtractLicenseRequestLogFromSQLite(reader));
                        }
                    }
                }
            }

            // Create Report
            var foundLogIDs = new List<int>();
            // Fetched once before the loop and searched in memory for each row.
            var licensePools = _licenseDB.GetAllLicensePools();
            foreach (var requestLog in licenseLog)
            {
                // Skipping only takes effect when the absorbing row was read before this one; a
                // row read earlier than its absorber has already produced its own line.
                if (foundLogIDs.Contains(requestLog.ID))
                    continue;

                var reportLine = new LicenseRequestLogReportLine()
                {
                    MachineName = requestLog.MachineName,
                    DomainName = requestLog.DomainName,
                    LicenseFileName = requestLog.LicenseFileName,
                    UserName = requestLog.UserName,
                    Message = requestLog.Message,
                    Success = requestLog.Success,
                    SeatNumber = requestLog.SeatNumber
                };
                // LicensePoolName and LicenseCount stay at their defaults when the license file is
                // unknown to the licensing database.
                LicensePool licensePool = null;

                var licenseFile = _licenseDB.GetLicenseFile(requestLog.LicenseFileName);

                if (licenseFile != null)
                {
                    reportLine.LicenseCount = licenseFile.Count;
                    // The pool is matched by license file name, not by the LicensePoolName stored
                    // in the log row.
                    licensePool = licensePools.FirstOrDefault(pool => pool.LicenseFileName == requestLog.LicenseFileName);
                    if(licensePool != null)
                        reportLine.LicensePoolName = licensePool.Name;
                }

                // Successful connection attempt
                if (requestLog.Action == "CONNECT" && requestLog.Success)
                {
                    foundLogIDs.Add(requestLog.ID);

                    // Successful connection attempt: the line covers one session from this CONNECT
                    // to the first matching DISCONNECT after it.
                    reportLine.Type = "CONNECTION"; 
                    reportLine.Connected = requestLog.Created;

                    // find disconnect log
                    var disconnectLog = licenseLog.FirstOrDefault(dis => dis.UserName == requestLog.UserName && dis.Action == "DISCONNECT" && dis.Created > requestLog.Created && dis.DomainName == requestLog.DomainName && dis.MachineName == requestLog.MachineName);
                    // With no DISCONNECT in the window, Disconnected and ConnectedTimeSpan keep
                    // their default values, which GetReportCSV prints as empty fields.
                    if (disconnectLog != null)
                    {
                        reportLine.Disconnected = disconnectLog.Created;
                        // Example: CONNECT at 09:00 and DISCONNECT at 11:30 give a span of
                        // 2:30:00.
                        reportLine.ConnectedTimeSpan = reportLine.Disconnected.Subtract(reportLine.Connected);
                        foundLogIDs.Add(disconnectLog.ID);

                        // get number of times user reconnected while they were already connected
                        var alreadyConnectedLogs = licenseLog.Where(rl => rl.UserName == requestLog.UserName && rl.DomainName == requestLog.DomainName && rl.MachineName == requestLog.MachineName && rl.Action == "CONNECT" && rl.Created > requestLog.Created && rl.Created < disconnectLog.Created && rl.AlreadyConnected);
                        foundLogIDs.AddRange(alreadyConnectedLogs.Select(rl => rl.ID));
                    }
                    retVal.Add(reportLine);
                }
                else if (requestLog.Action != "DISCONNECT")
                {
                    // The type depends on the ErrorModelType that AddLicenseRequestLog wrote;
                    // "OnHoldEntry" marks a request that was put on hold.
                    if(requestLog.ErrorModelType == "OnHoldEntry")
                    {
                        reportLine.Type = "ONHOLD";
                        // ErrorModel holds the JSON that AddLicenseRequestLog serialised from the
                        // OnHoldEntry.
                        var onHoldEntry = JsonConvert.DeserializeObject<OnHoldEntry>(requestLog.ErrorModel);
                        reportLine.OnHold = true;
                        reportLine.OnHoldReleased = onHoldEntry.ReleaseTime;
                    }
                    else
                    {
                        // Any other non-DISCONNECT row, including a failed CONNECT, is reported as
                        // an error carrying its message.
                        reportLine.Type = "ERROR";
                        reportLine.ConnectionFailureMessages = requestLog.Message;
                    }
                    
                    // get number of times user reconnected 
                    var nextDateTime = DateTimeOffset.Now;
                    // The next CONNECT row from the same user, domain and machine, whether it
                    // succeeded or not, closes the window of repeat attempts.
                    var nextConnectionLog = licenseLog.FirstOrDefault(rl => rl.UserName == requestLog.UserName && rl.DomainName == requestLog.DomainName && rl.MachineName == requestLog.MachineName && rl.Action == "CONNECT" && rl.Created > requestLog.Created);
                    if(nextConnectionLog != null)
                    {
                        nextDateTime = nextConnectionLog.Created;
                    }
                    // Counts rows of any action strictly between this row and the next CONNECT.
                    // Example: failures at t1, t2 and t3 followed by a CONNECT at t4 give, for t1,
                    // the rows t2 and t3.
                    var nextAttemptLogs = licenseLog.Where(rl => rl.UserName == requestLog.UserName && rl.DomainName == requestLog.DomainName && rl.MachineName == requestLog.MachineName && rl.Created > requestLog.Created && rl.Created < nextDateTime);
                    // The +1 counts this row itself, so that example reports 3 attempts. The rows
                    // t2 and t3 are then marked found and produce no lines of their own.
                    reportLine.ConnectionAttempts = nextAttemptLogs.Count() + 1;
                    foundLogIDs.AddRange(nextAttemptLogs.Select(rl => rl.ID));

                    retVal.Add(reportLine);
                }
            }
            return retVal;
        }
        /// <summary>
        /// Builds the CSV text: a header row, then one row for each of the first Take report lines.
        /// A Take of zero or less yields only the header. The columns follow the header's order.
        /// </summary>
        public String GetReportCSV(LicenseReportRequest licenseReportRequest)
        {
            var csvData = new StringBuilder();
            try
            {
                var header = "Type,LicensePoolName,LicenseFileName,NumberOfSeats,SeatNumber,MachineName,Domain,UserName,ConnectedDateTime,DisconnectedDateTime,ConnectedSessionLength,Attempts,OnHoldReleasedDateTime";
                csvData.AppendLine(header);
                // Take applies after the whole report is built, so the report is computed in full
                // even when only a few lines are written.
                var dataList = GetLicenseLogReport(licenseReportRequest).Take(licenseReportRequest.Take);
                foreach (var line in dataList)
                {
                    // Default values print as empty fields. A set value is converted to the
                    // machine's local time, shifted by its own offset in hours, and then formatted
                    // with the current culture.
                    var connected = line.Connected == default ? "" : line.Connected.LocalDateTime.AddHours(line.Connected.Offset.TotalHours).ToString();
                    var disconnected = line.Disconnected == default ? "" : line.Disconnected.LocalDateTime.AddHours(line.Disconnected.Offset.TotalHours).ToString();
                    var connectedTimeSpan = line.ConnectedTimeSpan == default ? "" : line.ConnectedTimeSpan.ToString();
                    // Zero attempts prints as empty. CONNECTION lines never set
                    // ConnectionAttempts, so their Attempts field is always blank.
                    var attempts = (line.ConnectionAttempts == 0 ? "" : line.ConnectionAttempts.ToString());
                    var onHoldReleased = line.OnHoldReleased==default ? "" : line.OnHoldReleased.LocalDateTime.AddHours(line.OnHoldReleased.Offset.TotalHours).ToString();
                    // Each value goes through CsvField, so commas or quotes inside a machine name
                    // or user name cannot break the column layout.
                    csvData.AppendLine(string.Join(",", new object[] { line.Type, line.LicensePoolName, line.LicenseFileName, line.LicenseCount, line.SeatNumber, 
                        line.MachineName, line.DomainName, line.UserName, connected, disconnected, connectedTimeSpan, 
                        attempts, onHoldReleased }.Select(CsvField)));
                }
            }
            catch(Exception e)
            {
                // Errors from the report query and from formatting are both logged here and
                // rethrown.
                _logger.Error("GetReportCSV: SQL error. {0}", e.Message);
                throw;
            }
            return csvData.ToString();
        }

        /// <summary>
        ///     A CSV field: quoted, with its quotes doubled, when it holds a comma, a quote or a line break
        /// </summary>
        private static string CsvField(object value)
        {
            // Convert.ToString returns an empty string for a null object, so a missing pool name
            // becomes an empty field.
            var text = Convert.ToString(value);
            // Example: a,b becomes "a,b", and say "hi" becomes "say ""hi""" in the output. Text
            // with none of the four characters is returned unchanged.
            return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? text : text.Replace("\"", "\"\"").SurroundWithQuotes("\"");
        }
        /// <summary>
        /// Builds per-license-file summary counts, the failed GET LICENSE rows, and completed user
        /// sessions for the window. A missing startDate defaults to midnight seven days ago. A
        /// missing endDate defaults to midnight at the start of today.
        /// </summary>
        public LicensesReport GetLicenseLogStatistics(DateTime? startDate, DateTime? endDate)
        {
            RemoveOldAuditRecords();

            var response = new LicensesReport()
            {
                LicenseLogReports = new List<LicenseLogReport>(),
                LicenseLogs = new List<LicenseRequestLog>()
            };
            if (!startDate.HasValue)
                startDate = DateTime.Today.AddDays(-7);
            if (!endDate.HasValue)
                endDate = DateTime.Today;

            //
            // Following query gets license summary stats
            //
            try
            {
                using (var conn = GetConnection())
                {
                    using (var command = conn.CreateCommand())
                    {
                        // One row per license file seen in the window. Each column is a correlated
                        // subquery over the same file and window. TotalConnectionAttempts leaves
                        // out DISCONNECT and already-connected rows. TopMessage is the first row
                        // of the failure messages grouped and ordered by count, so it is the most
                        // frequent message, and ties go to whichever row SQLite returns first.
                        command.CommandText = @"SELECT LRL1.LicenseFileName, 
                                        (SELECT COUNT(*) FROM LicenseRequestLog WHERE LRL1.LicenseFileName = LicenseRequestLog.LicenseFileName AND LicenseRequestLog.Created BETWEEN @startDate AND @endDate AND Action != 'DISCONNECT' AND AlreadyConnected = 0) as TotalConnectionAttempts, 
                                        (SELECT COUNT(*) FROM LicenseRequestLog WHERE LRL1.LicenseFileName = LicenseRequestLog.LicenseFileName AND LicenseRequestLog.Created BETWEEN @startDate AND @endDate AND AlreadyConnected = 1) as AlreadyConnectedRecords, 
                                        (SELECT COUNT(*) FROM LicenseRequestLog WHERE LRL1.LicenseFileName = LicenseRequestLog.LicenseFileName AND LicenseRequestLog.Created BETWEEN @startDate AND @endDate AND Success = 0) as Failures, 
                                        (SELECT COUNT(DISTINCT LicenseRequestLog.MachineName) FROM LicenseRequestLog WHERE LRL1.LicenseFileName = LicenseRequestLog.LicenseFileName AND LicenseRequestLog.Created BETWEEN @startDate AND @endDate) as TotalMachines,
                                        (SELECT COUNT(DISTINCT LicenseRequestLog.UserName) FROM LicenseRequestLog WHERE LRL1.LicenseFileName = LicenseRequestLog.LicenseFileName AND LicenseRequestLog.Created BETWEEN @startDate AND @endDate) as TotalUsers,
                                        (SELECT LicenseRequestLog.Message FROM LicenseRequestLog WHERE LRL1.LicenseFileName = LicenseRequestLog.LicenseFileName AND LicenseRequestLog.Created BETWEEN @startDate AND @endDate AND Success = 0 GROUP BY LicenseRequestLog.Message ORDER BY COUNT(*) DESC) as TopMessage
                                        FROM LicenseRequestLog LRL1
                                        WHERE LRL1.Created BETWEEN @startDate AND @endDate 
                                        GROUP BY LRL1.LicenseFileName;";

                        command.Parameters.AddWithValue("@startDate", startDate);
                        command.Parameters.AddWithValue("@endDate", endDate);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var license = new LicenseLogReport
                                {
                                    LicenseFileName = SqliteUtils.SqlValueToString(reader["LicenseFileName"]),
                                    TotalConnectionAttempts = SqliteUtils.SqlValueToInt32(reader["TotalConnectionAttempts"]),
                                    Failures = SqliteUtils.SqlValueToInt32(reader["Failures"]),
                                    TotalMachines = SqliteUtils.SqlValueToInt32(reader["TotalMachines"]),
                                    TotalUsers = SqliteUtils.SqlValueToInt32(reader["TotalUsers"]),
                                    AlreadyConnectedCount = SqliteUtils.SqlValueToInt32(reader["AlreadyConnectedRecords"]),
                                    TopMessage = SqliteUtils.SqlValueToString(reader["TopMessage"])
                                };


                                var licenseFile = _licenseDB.GetLicenseFile(license.LicenseFileName);

                                if (licenseFile != null)
                                {
                                    license.LicenseCount = licenseFile.Count;
                                }
                                else
                                {
                                    // -1 marks a license file name that the licensing database no
                                    // longer knows.
                                    license.LicenseCount = -1;
                                }
                                // Set to false for every file, even though UserConnections is
                                // filled in below.
                                license.ShowUserConnections = false;
                                response.LicenseLogReports.Add(license);
                            }                            
                        }

                        //
                        // Following query gets error log messages
                        //

                        command.Parameters.Clear();
                        // Only failed rows whose action is exactly GET LICENSE are returned in
                        // LicenseLogs; they are not grouped by license file.
                        command.CommandText = "SELECT * FROM  LicenseRequestLog WHERE Action = 'GET LICENSE' AND Success = 0 AND Created BETWEEN @startDate AND @endDate";
                        command.Parameters.AddWithValue("@startDate", startDate);
                        command.Parameters.AddWithValue("@endDate", endDate);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                response.LicenseLogs.Add(ExtractLicenseRequestLogFromSQLite(reader));
                            }
                        }

                        // Runs one extra query per license file in the summary, on the same open
                        // connection.
                        foreach (var license in response.LicenseLogReports)
                        {
                            // get list of valid CONNECT and DISCONNECT records
                            var allRecordsForLicensePeriod = new List<LicenseRequestLog>();

                            license.UserConnections = new List<UserConnection>();


                            command.Parameters.Clear();
                            // Only successful rows that are not already-connected reconnects are
                            // read. They are ordered by Created, so the pairing below finds the
                            // earliest DISCONNECT after each CONNECT.
                            command.CommandText = "SELECT * FROM  LicenseRequestLog WHERE LicenseFileName = @licenseFileName AND Success = 1 AND AlreadyConnected = 0 AND Created BETWEEN @startDate AND @endDate ORDER BY Created";
                            command.Parameters.AddWithValue("@startDate", startDate);
                            command.Parameters.AddWithValue("@endDate", endDate);
                            command.Parameters.AddWithValue("@licenseFileName", license.LicenseFileName);
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    allRecordsForLicensePeriod.Add(ExtractLicenseRequestLogFromSQLite(reader));
                                }
                            }
                            foreach (var licenseRequestLog in allRecordsForLicensePeriod)
                            {
                                var userConnection = new UserConnection();

                                // Rows of other actions are read but produce no connection.
                                if (licenseRequestLog.Action == "CONNECT")
                                {
                                    userConnection.Connected = licenseRequestLog.Created;
                                    userConnection.UserName = licenseRequestLog.UserName;


                                    // Pairs on user name only, unlike GetLicenseLogReport, which
                                    // also matches domain and machine. One DISCONNECT can close
                                    // several CONNECT rows by the same user.
                                    var disconnectedRequestLog = allRecordsForLicensePeriod.FirstOrDefault(
                                        cul => cul.UserName == userConnection.UserName 
                                            && cul.Action == "DISCONNECT" 
                                            && cul.Created > userConnection.Connected);

                                    // A CONNECT with no DISCONNECT later in the window is left out
                                    // of UserConnections.
                                    if (disconnectedRequestLog != null)
                                    {
                                        userConnection.Disconnected = disconnectedRequestLog.Created;
                                        userConnection.ConnectedTimeSpan = userConnection.Disconnected.Subtract(userConnection.Connected);

                                        license.UserConnections.Add(userConnection);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The whole method fails on any query error; the partly built response is not
                // returned.
                _logger.Error(ex, "Error creating license report");
                throw;
            }
            return response;
        }

        /// <summary>
        ///     Extract the license log record from the database.
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        private LicenseRequestLog ExtractLicenseRequestLogFromSQLite(SqliteDataReader reader)
        {
            // Maps columns by name, so the calling query must select every column of the table;
            // each caller here uses SELECT *.
            return new LicenseRequestLog
            {
                ID = SqliteUtils.SqlValueToInt32(reader["ID"]),
                Action = SqliteUtils.SqlValueToString(reader["Action"]),
                Message = SqliteUtils.SqlValueToString(reader["Message"]),
                DomainName = SqliteUtils.SqlValueToString(reader["DomainName"]),
                MachineName = SqliteUtils.SqlValueToString(reader["MachineName"]),
                UserName = SqliteUtils.SqlValueToString(reader["UserName"]),
                LicenseFileName = SqliteUtils.SqlValueToString(reader["LicenseFileName"]),
                LicensePoolName = SqliteUtils.SqlValueToString(reader["LicensePoolName"]),
                SeatNumber = SqliteUtils.SqlValueToInt32(reader["SeatNumber"]),
                Success = SqliteUtils.SqlValueToBoolean(reader["Success"]),
                AlreadyConnected = SqliteUtils.SqlValueToBoolean(reader["AlreadyConnected"]),
                ErrorModel = SqliteUtils.SqlValueToString(reader["ErrorModel"]),
                ErrorModelType = SqliteUtils.SqlValueToString(reader["ErrorModelType"]),
                Created = SqliteUtils.SqlValueToDateTime(reader["Created"]),
            };
        }

        /// <summary>
        /// Records one server request and returns whether the insert committed. Insert errors are
        /// logged and returned as false, not thrown. Old rows are pruned after every call, whether
        /// the insert succeeded or not.
        /// </summary>
        public bool AddLicenseRequestLog(ClientDetails client_details, string action, string message, string licenseFileName, LicensePool licensePool, bool successful_request = false, bool already_connected = false, OnHoldEntry onHoldEntry = null)
        {
            var retVal = false;

            var licensePoolName = "";
            int seatNumber = 0;
            // Without both a license file name and a pool, the row gets placeholder names and seat
            // number 0.
            if (string.IsNullOrEmpty(licenseFileName) || licensePool == null)
            {
                licenseFileName = "No License";
                licensePoolName = "No Pool";
            }
            else
            {
                licensePoolName = licensePool.Name;
                // The seat number is the pool's client count at the moment the row is written.
                seatNumber = licensePool.Clients.Count;
            }

            // Without an on-hold entry, both columns are stored as empty strings rather than NULL.
            var errorModelType = "";
            var errorModelData = "";
            if (onHoldEntry != null)
            {
                errorModelType = "OnHoldEntry";
                // Stored as JSON so that GetLicenseLogReport can restore the release time.
                errorModelData = JsonConvert.SerializeObject(onHoldEntry);
            }

            using (var conn = GetConnection())
            {
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = trans;

                            // ID and Created are left out, so SQLite assigns the ID and stamps the
                            // current time.
                            command.CommandText = @"INSERT INTO LicenseRequestLog (Action, Message, DomainName, MachineName, UserName, LicenseFileName, LicensePoolName, SeatNumber, Success, AlreadyConnected, ErrorModelType, ErrorModel)
                                            VALUES (@action, @message, @domainName, @machineName, @userName, @licenseFileName, @licensePoolName, @seatNumber, @success, @alreadyConnected, @errorModelType, @errorModel)";
                            command.Parameters.AddWithValue("@action", action);
                            command.Parameters.AddWithValue("@message", message);
                            // client_details is dereferenced here without a null check, inside the
                            // try, so a null value would be logged and rolled back like any other
                            // insert error.
                            command.Parameters.AddWithValue("@domainName", client_details.DomainName);
                            command.Parameters.AddWithValue("@machineName", client_details.ComputerName);
                            command.Parameters.AddWithValue("@userName", client_details.UserName);
                            command.Parameters.AddWithValue("@licenseFileName", licenseFileName);
                            command.Parameters.AddWithValue("@licensePoolName", licensePoolName);
                            command.Parameters.AddWithValue("@seatNumber", seatNumber);
                            // The bools bind as SQLite integers 1 and 0, which match the Success =
                            // 1 and AlreadyConnected = 0 filters in the statistics queries.
                            command.Parameters.AddWithValue("@success", successful_request);
                            command.Parameters.AddWithValue("@alreadyConnected", already_connected);
                            command.Parameters.AddWithValue("@errorModelType", errorModelType);
                            command.Parameters.AddWithValue("@errorModel", errorModelData);

                            command.ExecuteNonQuery();
                        }
                        trans.Commit();
                        retVal = true;
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Error adding license request log to database");
                        trans.Rollback();
                    }

                }
            }

            // We record almost every Server request to the database,
            // so we need try to remove old records here.
            RemoveOldAuditRecords();           

            return retVal;
        }

        /// <summary>
        ///     Remove the old Audit Records from the database.
        /// </summary>
        public void RemoveOldAuditRecords()
        {
            // Settings are read on every call, so a changed retention period applies to the next
            // request.
            var settings = new ServerSettings();

            var archiveMonths = settings.AuditDatabaseArchiveMonths;
            var dateCutOff = DateTime.Today.AddMonths(-archiveMonths);

            using (var conn = GetConnection())
            {
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        using (var command = conn.CreateCommand())
                        {
                            command.Transaction = trans;
                            // Runs on nearly every request. It opens its own connection and
                            // transaction, separate from the caller's.
                            command.CommandText = "DELETE FROM LicenseRequestLog WHERE Created <= @dateCutOff";
                            command.Parameters.AddWithValue("@dateCutOff", dateCutOff);
                            command.ExecuteNonQuery();
                        }
                        trans.Commit();
                    }
                    catch (Exception e)
                    {
                        // Failures are logged and rolled back but not thrown, so the request that
                        // triggered the cleanup still completes.
                        _logger.Error(e, "Error deleting old license request log from database");
                        trans.Rollback();
                    }

                }
            }
        }

    }
}
