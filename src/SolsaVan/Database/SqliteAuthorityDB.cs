using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PriraTor.AuthorityServer.Contracts.Models;
using PriraTor.AuthorityServer.Contracts.Request;
using PriraTor.AuthorityServer.Database;
using SolsaVan.Licensing;
using SolsaVan.Settings;
using Microsoft.Data.Sqlite;
using NLog;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace SolsaVan.Database
{
    /// <summary>
    /// Authority database operations (throughput counters, license files and pools, resource locks, ID counters)
    /// </summary>
    public class SqliteAuthorityDB : IThroughputDB, ILicensingDB, IResourceLockDB, ICountersDB, ITimedResetCountersDB, IDisposable
    {
        /// <summary>
        /// NLog logger shared by every instance; most catch blocks report through it instead of
        /// rethrowing, so callers see only the bool, null or empty result.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Throughput counter names may contain only ASCII letters, digits and underscores, in
        /// either case. ThroughputCounterExists rejects any other name before it is placed inside a
        /// bracketed table name such as Throughput_ABC_1.
        /// </summary>
        private static readonly Regex COUNTER_NAME_PATTERN = new Regex(@"^[A-Z0-9_]*$", RegexOptions.IgnoreCase);
        /// <summary>
        /// One ThroughputQuotaAlerts row per value here is inserted for every newly created
        /// throughput counter, so a new counter starts with three alert rows, each with AlertSent =
        /// 0. GetQuotaAlerts later orders a counter's alerts by these values.
        /// </summary>
        private static readonly List<int> QUOTA_ALERT_THRESHOLDS = new List<int> { 85, 95, 100 };
        /// <summary>
        /// Single connection used by all methods and all transactions of this instance; the
        /// Connection property creates it on first use and only Dispose closes it.
        /// </summary>
        private SqliteConnection _connection;
        /// <summary>
        /// Supplies the connection string, the pool JSON file path used during migration, and the
        /// configured users.
        /// </summary>
        private readonly ServerSettings _settings;
        /// <summary>
        /// Users taken from settings; only MoveUsersToDB reads it, to copy each configured user
        /// into the Users table.
        /// </summary>
        private readonly UserSettings _userSettings;
        /// <summary>
        /// Seed written to the Checksum column of every new ThroughputCounters row. The first
        /// document added to that counter is hashed against it, so every later checksum in that
        /// counter's chain depends on it.
        /// </summary>
        private const string INITIAL_CHECKSUM = "--- Initial checksum value ---";
        /// <summary>
        /// Set by Dispose so that a second Dispose call does nothing.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// Gets the database connection
        /// </summary>
        private SqliteConnection Connection
        {
            get{
                // Every method goes through this property, so the first database call of any kind
                // opens the connection, and migrations and later queries share it.
                if (_connection == null){
                    _logger.Debug("Opening Authority database connection");
                    _connection = new SqliteConnection(_settings.DatabaseConnectionString);
                    _connection.Open();
                }
                return _connection;
            }
        }

        /// <summary>
        /// ServerSettings Constructor
        /// </summary>
        /// <param name="settings"></param>
        public SqliteAuthorityDB(ServerSettings settings){

            // Only stores the settings; no connection is opened here, so the database is not
            // touched until the first method call.
            _settings = settings;
            _userSettings = settings.Users;

        }

        #region "Global table methods"

        /// <summary>
        /// Creates or updates the tables that the given migration number still needs
        /// </summary>
        /// <returns></returns>
        public bool DoMigrations(int migration_number){

            // All versions of the Authority database need the Throughput tables
            bool res = true;
            // Each step below runs when migration_number is below the step's threshold or the
            // table or column the step owns is missing. In the later conditions && binds tighter
            // than ||, so "res && old || missing" still runs a step for a missing table after an
            // earlier failure, while an outdated number alone needs res to still be true.
            // CreateThroughputTables drops both throughput tables, so a number below 1032 erases
            // every counter summary and quota alert.
            if(migration_number < 1032 || !SqliteUtils.TableExists(Connection, "ThroughputCounters") || !SqliteUtils.TableExists(Connection, "ThroughputQuotaAlerts")){
                res &= CreateThroughputTables();
            }

            // All versions of the Authority database need the LicenseFiles table
            if(res && migration_number < 1037 || !SqliteUtils.TableExists(Connection, "LicenseFiles")){
                // CreateLicenseFileTables recreates LicenseFiles empty, which also leaves
                // GetAllThroughputCounters without any license names to join.
                res &= CreateLicenseFileTables();
            }

            // All versions of the Authority database need the ResourceLocks table
            if(res && migration_number < 1041 || !SqliteUtils.TableExists(Connection, "ResourceLocks")){
                // Recreating ResourceLocks discards every lock currently held.
                res &= CreateResourceLockTables();
            }

             // all versions of the Authority database need IDCounters table
            if(res && migration_number < 1047 || !SqliteUtils.TableExists(Connection, "IDCounters")){
                // CreateIDCounterTables drops IDCounters, so the counter definitions go while any
                // IDCounter_ request tables already present stay in the database.
                res &= CreateIDCounterTables();
            }

            // The Disabled column is added in two mutually exclusive cases: an older number, which
            // also needs earlier success, and a current number, which runs whatever res holds. In
            // both, the column test keeps ALTER TABLE from running a second time, which SQLite
            // would reject as a duplicate column.
            if (res && migration_number < 1067 && !SqliteUtils.ColumnExists(Connection, "IDCounters", "Disabled"))
            {
                res &= AddDisabledColumnIDCounterTables();
            }

            if (migration_number >= 1067 && !SqliteUtils.ColumnExists(Connection, "IDCounters", "Disabled"))
            {
                res &= AddDisabledColumnIDCounterTables();
            }


            // MoveUsersToDB drops Users and refills it from the users in settings, so users that
            // exist only in the database are lost whenever this step runs.
            if(res && migration_number < 1069 || !SqliteUtils.TableExists(Connection, "Users")){
                res &= MoveUsersToDB();
            }

            // The four pool-related tables are created before MigrateLicensePoolJsonToDB runs,
            // because that import inserts into Pools, Machines and OnHoldMachines. Each create
            // step empties its table.
            if(res && migration_number < 1070 || !SqliteUtils.TableExists(Connection, "Clients")){
                res &= CreateClientsTable();
            }

            if(res && migration_number < 1070 || !SqliteUtils.TableExists(Connection, "Pools")){
                res &= CreatePoolsTable();
            }

            if(res && migration_number < 1070 || !SqliteUtils.TableExists(Connection, "Machines")){
                res &= CreateMachinesTable();
            }

            if(res && migration_number < 1070 || !SqliteUtils.TableExists(Connection, "OnHoldMachines")){
                res &= CreateOnHoldTable();
            }

            // Only the migration number gates this import; a missing table alone does not run it
            // again. Exceptions other than NullReferenceException raised while reading the JSON
            // file are not caught inside it and leave this method.
            if(res && migration_number < 1070){
                res &= MigrateLicensePoolJsonToDB(_settings.PoolDataFilePath);
            }

            // Recreating IDCounterTypes inserts its two type rows again in a fixed order, so their
            // IDs come out as 1 and 2, the CounterType values the ID counter code relies on.
            if(res && migration_number < 1071 || !SqliteUtils.TableExists(Connection, "IDCounterTypes")){
                res &= CreateIDCounterTypesTables();
            }

            // Recreating TimedResetIDCounters removes every timed-reset record, while the matching
            // IDCounters rows keep their CounterType of 2.
            if(res && migration_number < 1071 || !SqliteUtils.TableExists(Connection, "TimedResetIDCounters")){
                res &= CreateTimedIDCountersTables();
            }

            // AddRoleColumnToUsersTable and AddAccessibleTabsColumnToUsersTable each rebuild Users
            // through MoveUsersToDB when the table is missing and then ALTER it. An ALTER on a
            // column that already exists fails and turns res to false.
            if (res && migration_number < 1086 || !SqliteUtils.ColumnExists(Connection, "Users", "Role")){
                res &= AddRoleColumnToUsersTable();
            }
            if (res && migration_number < 1122 || !SqliteUtils.ColumnExists(Connection, "Users", "AccessibleTabs")){
                res &= AddAccessibleTabsColumnToUsersTable();
            }
            // UserSetting shares the Role column's threshold, but here the check looks for the
            // table rather than a column.
            if (res && migration_number < 1086 || !SqliteUtils.TableExists(Connection, "UserSetting")){
                res &= CreateUserSettingsTable();
            }

            // True only if every step that ran succeeded. Skipped steps do not change it, and
            // because of &= a later successful step cannot turn a false result back to true.
            return res;

        }

        #endregion

        #region "Throughput counter methods"

        /// <summary>
        /// Returns one status per ThroughputCounters row, joined by counter name to the
        /// LicenseFiles row whose LicenseHash equals that name. A counter with no matching license,
        /// or with an empty Filename, gets a generated name: ID 7 becomes "Throughput counter 7".
        /// Errors are logged, and the rows read before the failure are returned, possibly none.
        /// </summary>
        public IList<ThroughputStatus> GetAllThroughputCounters(){

            var counters = new List<ThroughputStatus>();

            try {

                using(var cmd = Connection.CreateCommand()){

                    // The LEFT OUTER JOIN keeps counters that have no license file. Their Filename
                    // and FileIsMissing arrive as NULL and are passed to the helpers with "" and
                    // false as fallbacks.
                    cmd.CommandText = @"SELECT tpc.*, lf.Filename, lf.FileIsMissing
                                        FROM ThroughputCounters tpc
                                        LEFT OUTER JOIN LicenseFiles lf
                                        ON tpc.Name = lf.LicenseHash";

                    using(var reader = cmd.ExecuteReader()){

                        while (reader.Read()){
                            // Several columns go through Convert.ToInt32 directly rather than a
                            // helper, so a NULL in one of them throws and ends the loop through
                            // the catch below.
                            counters.Add(new ThroughputStatus {
                                ID = Convert.ToInt32(reader["ID"]),
                                CounterName = SqliteUtils.SqlValueToString(reader["Name"], ""),
                                LicenseName = SqliteUtils.SqlValueToString(reader["Filename"], "") == "" ? $"Throughput counter {reader["ID"]}" : SqliteUtils.SqlValueToString(reader["Filename"], ""),
                                FileIsMissing = SqliteUtils.SqlValueToBoolean(reader["FileIsMissing"], false),
                                Created = SqliteUtils.SqlValueToDateTime(reader["Created"], DateTime.MinValue),
                                Expires = SqliteUtils.SqlValueToDateTime(reader["Expires"], DateTime.MinValue),
                                Quota = Convert.ToInt32(reader["Quota"]),
                                Count = Convert.ToInt32(reader["CurrentCount"]),
                                PageMode = SqliteUtils.SqlValueToBoolean(reader["PageMode"], false),
                                LicenseInfo = SqliteUtils.SqlValueToString(reader["LicenseInfo"], ""),
                                SendMonthlyReport = SqliteUtils.SqlValueToBoolean(reader["SendMonthlyReport"], false),
                                MonthlyReportDay = Convert.ToInt32(reader["MonthlyReportDay"]),
                                LastMonthlyReport = SqliteUtils.SqlValueToDateTime(reader["LastMonthlyReport"], DateTime.MinValue)
                            });
                        }
                    }
                }

            }catch(Exception ex){
                _logger.Error("GetAllThroughputCounters: SQL error. {0}", ex.Message);
            }

            return counters;
        }

        /// <summary>
        /// Looks a counter up by name. ThroughputCounterExists is called without creation, so the
        /// name must match COUNTER_NAME_PATTERN and its Throughput_ table must exist; otherwise the
        /// result is the "No such counter" failure even if a ThroughputCounters row exists.
        /// </summary>
        public DbResult<ThroughputStatus> GetThroughputCounterStatus(string counter_name){

            try{

                if(ThroughputCounterExists(counter_name)){

                    var status = new ThroughputStatus();

                    using(var cmd = Connection.CreateCommand()){

                        cmd.CommandText = "SELECT * FROM ThroughputCounters WHERE Name = @name";
                        cmd.Parameters.AddWithValue("@name", counter_name);

                        using(var reader = cmd.ExecuteReader()){

                            // If several rows share the name, each one overwrites the status, so
                            // the last row read wins. If the table exists but no row does, the
                            // default-constructed status is returned as a success.
                            while(reader.Read()){
                                status.ID = SqliteUtils.SqlValueToInt32(reader["ID"], 0);
                                status.CounterName = SqliteUtils.SqlValueToString(reader["Name"], "");
                                status.Created = SqliteUtils.SqlValueToDateTime(reader["Created"]);
                                status.Expires = SqliteUtils.SqlValueToDateTime(reader["Expires"]);
                                status.Quota = SqliteUtils.SqlValueToInt32(reader["Quota"], 0);
                                status.Count = SqliteUtils.SqlValueToInt32(reader["CurrentCount"], 0);
                                status.PageMode = SqliteUtils.SqlValueToBoolean(reader["PageMode"], false);
                                status.LicenseInfo = SqliteUtils.SqlValueToString(reader["LicenseInfo"], "");
                                status.SendMonthlyReport = SqliteUtils.SqlValueToBoolean(reader["SendMonthlyReport"], false);
                                status.MonthlyReportDay = SqliteUtils.SqlValueToInt32(reader["MonthlyReportDay"], 0);
                                status.LastMonthlyReport = SqliteUtils.SqlValueToDateTime(reader["LastMonthlyReport"]);
                            }
                        }
                    }

                    // Return the throughput details
                    return DbResult<ThroughputStatus>.Success(status);

                }else{
                    _logger.Warn("GetThroughputCounterStatus: Counter does not exist '{0}'", counter_name);
                    return DbResult<ThroughputStatus>.Failure("No such counter");
                }

            }catch(Exception ex){
                _logger.Error("GetThroughputCounterStatus: SQL error. {0}", ex.Message);
                return DbResult<ThroughputStatus>.Failure("SQL error: " + ex.Message);
            }

        }

        /// <summary>
        /// Uses the same field mapping as GetThroughputCounterStatus, but keys on the primary key
        /// and skips the name and table checks. An ID still at 0 after the loop means no row
        /// matched, and the method then returns the "No such counter ID" failure.
        /// </summary>
        public DbResult<ThroughputStatus> GetThroughputCounterByID(int counter_id){

            try{

                var status = new ThroughputStatus();

                using(var cmd = Connection.CreateCommand()){

                    cmd.CommandText = "SELECT * FROM ThroughputCounters WHERE ID = @counter_id";
                    cmd.Parameters.AddWithValue("@counter_id", counter_id);

                    using(var reader = cmd.ExecuteReader()){

                        while(reader.Read()){
                            status.ID = SqliteUtils.SqlValueToInt32(reader["ID"], 0);
                            status.CounterName = SqliteUtils.SqlValueToString(reader["Name"], "");
                            status.Created = SqliteUtils.SqlValueToDateTime(reader["Created"]);
                            status.Expires = SqliteUtils.SqlValueToDateTime(reader["Expires"]);
                            status.Quota = SqliteUtils.SqlValueToInt32(reader["Quota"], 0);
                            status.Count = SqliteUtils.SqlValueToInt32(reader["CurrentCount"], 0);
                            status.PageMode = SqliteUtils.SqlValueToBoolean(reader["PageMode"], false);
                            status.LicenseInfo = SqliteUtils.SqlValueToString(reader["LicenseInfo"], "");
                            status.SendMonthlyReport = SqliteUtils.SqlValueToBoolean(reader["SendMonthlyReport"], false);
                            status.MonthlyReportDay = SqliteUtils.SqlValueToInt32(reader["MonthlyReportDay"], 0);
                            status.LastMonthlyReport = SqliteUtils.SqlValueToDateTime(reader["LastMonthlyReport"]);
                        }
                    }
                }

                // Return the throughput details
                if(status.ID > 0){
                    return DbResult<ThroughputStatus>.Success(status);
                }else{
                    _logger.Warn("GetThroughputCounterByID: Counter ID does not exist '{0}'", counter_id);
                    return DbResult<ThroughputStatus>.Failure("No such counter ID");
                }

            }catch(Exception ex){
                _logger.Error("GetThroughputCounterByID: SQL error. {0}", ex.Message);
                return DbResult<ThroughputStatus>.Failure("SQL error: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds an item to an Authority Server throughput counter.
        /// </summary>
        /// <param name="counter_name"></param>
        /// <param name="data"></param>
        /// <param name="create_if_required"></param>
        /// <returns>Returns the full counter status</returns>
        public DbResult<ThroughputStatus> IncrementThroughputCounter(string counter_name, ThroughputStatus data, bool create_if_required = false) {

            // Adds every document in data as one row of the counter's Throughput_ table and
            // extends the checksum chain. The existence check runs with creation on, so a valid
            // but unknown name is created from data's Quota, PageMode and Expires even when data
            // holds no documents; the empty-documents failure is decided only after that. The
            // returned status is read again after the commit.
            _logger.Debug("Incrementing throughput counter {0}", counter_name);

            // Counters are automatically created the first time a document is added
            if(ThroughputCounterExists(counter_name, true, data)){

                if(data.Documents != null && data.Documents.Count > 0){

                    using (var transaction = Connection.BeginTransaction())
                    {
                        // Get extra information about how to process the documents
                        var counter = GetThroughputCounterStatus(counter_name);
                        if(! counter.Ok){
                            return counter;
                        }

                        var counter_status = counter.Value;
                        // The running count starts from the document table itself, not from
                        // CurrentCount: it is the number of rows, or the sum of Pages in page
                        // mode.
                        var count = GetThroughputCounterValue(counter_name);
                        var counter_table = GetThroughputCounterTableName(counter_name);

                        try{

                            // Add the document to the counter table
                            foreach(var doc in data.Documents){

                                using (var cmd = Connection.CreateCommand())
                                {
                                    // Get the checksum from counter table
                                    cmd.CommandText = "SELECT Checksum FROM [ThroughputCounters] WHERE Name = @name";
                                    cmd.Parameters.AddWithValue("@name", counter_name);
                                    // The chain head is read from ThroughputCounters again for
                                    // each document, so the second document is hashed against the
                                    // checksum the first one has just written. The first document
                                    // of a new counter is hashed against INITIAL_CHECKSUM.
                                    var prev_checksum = SqliteUtils.SqlValueToString(cmd.ExecuteScalar(), "");

                                    // Create the checksum for the document
                                    var doc_checksum = CommonFunctions.CalculateHmacHash(string.Format("{0}|{1}|{2}", prev_checksum, doc.Filename, doc.Pages), prev_checksum);

                                    // Add the new document
                                    cmd.CommandText = $"INSERT INTO [{counter_table}] (Filename, Pages, Checksum) VALUES (@filename, @pages, @checksum)";
                                    // The hashed text joins the previous checksum, the filename
                                    // and the page count with '|', and the previous checksum also
                                    // serves as the hash key, so each row's Checksum depends on
                                    // every row inserted before it.
                                    cmd.Parameters.AddWithValue("@filename", doc.Filename);
                                    cmd.Parameters.AddWithValue("@pages", doc.Pages);
                                    cmd.Parameters.AddWithValue("@checksum", doc_checksum);
                                    cmd.ExecuteNonQuery();

                                    // Updated the count
                                    count += counter_status.PageMode ? doc.Pages : 1;

                                    // Update the checksum counter table
                                    cmd.CommandText = "UPDATE [ThroughputCounters] SET Checksum = @checksum, CurrentCount = @current_count WHERE Name = @name";
                                    // The UPDATE reuses @name from the SELECT and @checksum from
                                    // the INSERT, both still bound on this command; only
                                    // @current_count is new. In page mode, documents of 3 and 5
                                    // pages added to a counter holding 10 pages store 13 and then
                                    // 18. Otherwise each document adds one, so a count of 4
                                    // becomes 5 and then 6.
                                    cmd.Parameters.AddWithValue("@current_count", count);
                                    cmd.ExecuteNonQuery();
                                }
                            }


                            // The commit happens once, after all documents, so a failure on any
                            // document rolls back every insert and checksum update made by this
                            // call.
                            transaction.Commit();

                            // Return success response with new counter status included
                            return GetThroughputCounterStatus(counter_name);

                        }catch(Exception ex){

                            _logger.Error(ex, "IncrementThroughputCounter: {0}", ex.Message);

                            transaction.Rollback();
                            return DbResult<ThroughputStatus>.Failure("Failed when adding documents to the counter");
                        }
                    }
                }else{
                    return DbResult<ThroughputStatus>.Failure("No documents to add to the counter");
                }
            }else{
                return DbResult<ThroughputStatus>.Failure("Counter does not exist");
            }
        }

        /// <summary>
        /// Lists quota alert rows joined to their counter's quota and current count. By default
        /// only rows with AlertSent = 0 are returned; passing true makes the second OR operand
        /// true, so every alert is returned. Rows are sorted by counter and then threshold, so a
        /// counter's three alerts arrive in ascending order. On error, the rows read so far are
        /// returned.
        /// </summary>
        public IList<ThroughputQuotaAlertDetails> GetQuotaAlerts(bool include_already_sent = false){

            var alerts = new List<ThroughputQuotaAlertDetails>();

            try {

                using(var cmd = Connection.CreateCommand()){

                    cmd.CommandText = @"SELECT tqa.ID, tqa.CounterID, tqa.QuotaThreshold, tqa.AlertSent, tqa.SentAt,
                                        tc.Quota, tc.CurrentCount, tc.PageMode, tc.Created, tc.Expires, tc.LicenseInfo
                                        FROM ThroughputQuotaAlerts tqa
                                        INNER JOIN ThroughputCounters tc
                                        ON tqa.CounterID = tc.iD
                                        WHERE tqa.AlertSent = 0 OR @include_already_sent
                                        ORDER BY tqa.CounterID, tqa.QuotaThreshold ";
                    cmd.Parameters.AddWithValue("@include_already_sent", SqliteUtils.BooleanToSqlValue(include_already_sent));

                    using(var reader = cmd.ExecuteReader()){

                        while (reader.Read()){
                            alerts.Add(new ThroughputQuotaAlertDetails{
                                ID = SqliteUtils.SqlValueToInt32(reader["ID"], 0),
                                CounterID = SqliteUtils.SqlValueToInt32(reader["CounterID"], 0),
                                Quota = SqliteUtils.SqlValueToInt32(reader["Quota"], 0),
                                CurrentCount = SqliteUtils.SqlValueToInt32(reader["CurrentCount"], 0),
                                Threshold = SqliteUtils.SqlValueToInt32(reader["QuotaThreshold"], 0),
                                Created = SqliteUtils.SqlValueToDateTime(reader["Created"]),
                                Expires = SqliteUtils.SqlValueToDateTime(reader["Expires"]),
                                PageMode = SqliteUtils.SqlValueToBoolean(reader["PageMode"], false),
                                LicenseInfo = SqliteUtils.SqlValueToString(reader["LicenseInfo"], ""),
                                AlertSent = SqliteUtils.SqlValueToBoolean(reader["AlertSent"], false),
                            });
                        }
                    }
                }

            }catch(Exception ex){
                _logger.Error(ex, "GetQuotaAlerts: SQL error");
            }

            return alerts;

        }

        /// <summary>
        /// Update throughput counter settings
        /// </summary>
        /// <param name="counter_id"></param>
        /// <param name="license_info"></param>
        /// <param name="send_monthly_report"></param>
        /// <param name="monthly_report_day"></param>
        /// <returns></returns>
        public bool UpdateThroughputCounterDetails(int counter_id, string license_info, bool send_monthly_report, int monthly_report_day){

            // Overwrites the three report settings of one counter. Success only means that no
            // exception occurred: an ID that matches no row still commits and returns true.
            var success = false;

            _logger.Info("Updating throughput counter {0} settings", counter_id);

            using (var transaction = Connection.BeginTransaction())
            {
                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = @"UPDATE ThroughputCounters 
                                            SET LicenseInfo = @license_info, SendMonthlyReport = @send_monthly, MonthlyReportDay = @report_day
                                            WHERE ID = @counter_id";

                        cmd.Parameters.AddWithValue("@license_info", license_info);
                        cmd.Parameters.AddWithValue("@send_monthly", SqliteUtils.BooleanToSqlValue(send_monthly_report));
                        cmd.Parameters.AddWithValue("@report_day", monthly_report_day);
                        cmd.Parameters.AddWithValue("@counter_id", counter_id);

                        cmd.ExecuteNonQuery();
                    }
                    transaction.Commit();

                    success = true;

                }catch(Exception ex){
                    _logger.Error(ex, "Error updating throughput counter settings");
                    transaction.Rollback();
                }
            }
            
            return success;

        }

        /// <summary>
        /// Set quota alert sent flag
        /// </summary>
        /// <param name="alert_id"></param>
        /// <param name="sent_flag"></param>
        /// <returns></returns>
        public bool SetQuotaAlertSent(int alert_id, bool sent_flag = true){
            
            var success = false;

            _logger.Info("Setting alert {0} to AlertSent = {1}", alert_id, sent_flag);

            using (var transaction = Connection.BeginTransaction())
            {
                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = "UPDATE ThroughputQuotaAlerts SET AlertSent = @sent_flag, SentAt = @sent_at WHERE ID = @alert_id";
                        cmd.Parameters.AddWithValue("@sent_flag", SqliteUtils.BooleanToSqlValue(sent_flag));
                        // SentAt takes the current UTC time both when the flag is set and when it
                        // is cleared, so a cleared alert carries the time it was cleared.
                        cmd.Parameters.AddWithValue("@sent_at", DateTime.UtcNow);
                        cmd.Parameters.AddWithValue("@alert_id", alert_id);
                        cmd.ExecuteNonQuery();
                    }
                    transaction.Commit();

                    success = true;

                }catch(Exception ex){
                    _logger.Error(ex, "Error setting AlertSent flag");
                    transaction.Rollback();
                    return false;
                }
            }
            
            return success;
        }

        /// <summary>
        /// Set last monthly report datetime
        /// </summary>
        /// <param name="counter_id"></param>
        /// <param name="clear_sent_date"></param>
        /// <returns></returns>
        public bool SetLastMonthlyReportSent(int counter_id, bool clear_sent_date = false){
            
            // Returns true whenever the update ran, whether or not the ID matched a row.
            var success = false;

            _logger.Info("{0} last monthly report date for counter {1}", clear_sent_date ? "Clearing" : "Setting", counter_id);

            using (var transaction = Connection.BeginTransaction())
            {

                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = "UPDATE ThroughputCounters SET LastMonthlyReport = @report_date WHERE ID = @counter_id";
                        // Clearing writes DateTime.MinValue rather than NULL, so readers see the
                        // smallest date instead of an empty value.
                        cmd.Parameters.AddWithValue("@report_date", clear_sent_date ? DateTime.MinValue : DateTime.UtcNow);
                        cmd.Parameters.AddWithValue("@counter_id", counter_id);
                        cmd.ExecuteNonQuery();
                    }
                    transaction.Commit();

                    success = true;

                }catch(Exception ex){
                    _logger.Error(ex, "Error setting LastMonthlyReport date");
                    transaction.Rollback();
                    return false;
                }
            }
            
            return success;
        }

        /// <summary>
        /// Names the table that holds one row per document for a counter: counter ABC_1 uses
        /// Throughput_ABC_1. Callers place this name inside brackets in SQL, and
        /// ThroughputCounterExists accepts only names made of letters, digits and underscores
        /// before creating it.
        /// </summary>
        private string GetThroughputCounterTableName(string counter_name){
            return "Throughput_" + counter_name;
        }

        /// <summary>
        /// Names an ID counter's request log table: counter INV uses IDCounter_INV. These names are
        /// not pattern-checked; callers pass them through QuoteIdentifier.
        /// </summary>
        private string GetIDCounterTableName(string counter_name)
        {
            return "IDCounter_" + counter_name;
        }

        /// <summary>
        /// Wraps a name in square brackets and doubles any closing bracket inside it, so a]b
        /// becomes [a]]b].
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Formats a value with the counter's own prefix and padding width; IncrementIDCounter uses
        /// it on the counter as read back after the increment.
        /// </summary>
        private string FormatIDCounterValue(IDCounter counter, int value)
        {
            return FormatIDCounterValue(counter.Prefix, counter.PaddingWidth, value);
        }

        /// <summary>
        /// Pads the value with zeros to at least padding_width digits using the standard D format
        /// and puts the prefix in front: prefix INV, width 5 and value 42 give INV00042. A value
        /// longer than the width, such as 123456, is printed in full as INV123456, and a negative
        /// value keeps its minus sign after the prefix, as in INV-00042.
        /// </summary>
        private string FormatIDCounterValue(string prefix, int padding_width, int value)
        {
            return prefix + value.ToString(string.Format("D{0}", padding_width));
        }

        /// <summary>
        /// Check throughput counter exists
        /// </summary>
        /// <param name="counter_name"></param>
        /// <param name="create_if_required"></param>
        /// <param name="data">Data passed in when we create if required</param>
        /// <returns></returns>
        private bool ThroughputCounterExists(string counter_name, bool create_if_required = false, ThroughputStatus data = null){

            // Decides whether a throughput counter exists by looking for its Throughput_ table,
            // not its ThroughputCounters row. A name that fails COUNTER_NAME_PATTERN returns false
            // at once. With create_if_required, a missing table is created in one transaction
            // together with its summary row and one alert row per threshold, and the result is
            // false only if that creation fails; without it, a missing table returns false.
            bool res = true;

            _logger.Debug("Finding throughput counter {0}", counter_name);

            if(! COUNTER_NAME_PATTERN.IsMatch(counter_name)){
                return false;
            }

            string counter_table = GetThroughputCounterTableName(counter_name);

            // Has the counter been created yet?
            if(! SqliteUtils.TableExists(Connection, counter_table)){

                if(create_if_required){

                    // A null data is only logged here. The read of data.Quota below then throws
                    // inside the try, so the creation rolls back and false is returned.
                    if(data == null){
                        _logger.Error("ThroughputCounterExists: Can't create a new counter if data is not provided");
                    }

                    _logger.Info("Creating throughput counter {0}", counter_name);

                    using (var transaction = Connection.BeginTransaction())
                    {
                        try{

                            using (var cmd = Connection.CreateCommand())
                            {
                                cmd.Transaction = transaction;

                                // IF NOT EXISTS lets this statement succeed even if the table
                                // appeared after the check above. SQLite does not enforce VARCHAR
                                // lengths, so checksums longer than 32 characters are still
                                // stored.
                                cmd.CommandText = $@"CREATE TABLE IF NOT EXISTS [{counter_table}] (
                                                              ID INTEGER PRIMARY KEY NOT NULL,
                                                              Timestamp DATETIME DEFAULT CURRENT_TIMESTAMP NOT NULL,
                                                              Filename VARCHAR(256) NOT NULL,
                                                              Pages INTEGER NOT NULL,
                                                              Checksum VARCHAR(32) NOT NULL )";
                                _logger.Debug(cmd.CommandText);
                                cmd.ExecuteNonQuery();

                                // The summary row starts with CurrentCount 0 and the seed
                                // checksum; Created comes from its column default.
                                cmd.CommandText = "INSERT INTO ThroughputCounters (Name, Quota, PageMode, Expires, Checksum) VALUES (@name, @quota, @pagemode, @expires, @checksum)";
                                cmd.Parameters.AddWithValue("@name", counter_name);
                                cmd.Parameters.AddWithValue("@quota", data.Quota);
                                cmd.Parameters.AddWithValue("@pagemode", data.PageMode ? 1 : 0);
                                cmd.Parameters.AddWithValue("@expires", data.Expires);
                                cmd.Parameters.AddWithValue("@checksum", INITIAL_CHECKSUM);
                                cmd.ExecuteNonQuery();

                                // The new row's ID is looked up by name so the alert rows can
                                // reference it. ExecuteScalar takes the first row SQLite returns,
                                // so an older row with the same name could supply the ID instead.
                                cmd.CommandText = "SELECT ID FROM ThroughputCounters WHERE Name = @name";
                                var counter_id = Convert.ToInt32(cmd.ExecuteScalar());

                                // The parameters are cleared on every pass, which also drops
                                // @name, @quota and the other values of the earlier statements;
                                // the same INSERT text then runs once per threshold.
                                cmd.CommandText = "INSERT INTO ThroughputQuotaAlerts (CounterID, QuotaThreshold) VALUES (@counterid, @threshold)";
                                foreach(var threshold in QUOTA_ALERT_THRESHOLDS){
                                    cmd.Parameters.Clear();
                                    cmd.Parameters.AddWithValue("@counterid", counter_id);
                                    cmd.Parameters.AddWithValue("@threshold", threshold);
                                    cmd.ExecuteNonQuery();
                                }

                            }

                            transaction.Commit();

                        }catch (Exception ex){
                            _logger.Error(ex, "ThroughputCounterExists: Error creating throughput counter. ", ex.Message);
                            transaction.Rollback();
                            res = false;
                        }
                    }

                }else{
                    res = false;
                }

            }

            return res;

        }

        /// <summary>
        /// Gets the throughput counter totals
        /// </summary>
        /// <returns></returns>
        private int GetThroughputCounterValue(string counter_name){

            // Recomputes a counter's total from its document table: SUM(Pages) in page mode and
            // the row count otherwise. Any error is logged and gives 0. For an empty page-mode
            // table SUM yields NULL, Convert.ToInt32 throws on it, and the result is also 0.
            int count = 0;

            var counter_table = GetThroughputCounterTableName(counter_name);

            try {

                using(var cmd = Connection.CreateCommand()){

                    // Check page mode
                    cmd.CommandText = "SELECT PageMode FROM [ThroughputCounters] WHERE Name = @name";
                    cmd.Parameters.AddWithValue("@name", counter_name);
                    // The page-mode flag is read from the summary row by name. With no row the
                    // scalar is null; it reaches the helper with false as the fallback, and then a
                    // row count is used.
                    if(SqliteUtils.SqlValueToBoolean(cmd.ExecuteScalar(), false)){
                        cmd.CommandText = "SELECT SUM(Pages) FROM [" + counter_table + "]";
                    }else{
                        cmd.CommandText = "SELECT COUNT(*) FROM [" + counter_table + "]";
                    }

                    count = Convert.ToInt32(cmd.ExecuteScalar());
                }


            }catch(Exception ex){
                _logger.Error(ex, "GetCounterValue: SQL error. ", ex.Message);
            }

            return count;
        }

        /// <summary>
        /// Returns the number of documents and pages in a throughput counter during a certain time period
        /// </summary>
        /// <param name="counter_name"></param>
        /// <param name="start_day_inclusive"></param>
        /// <param name="end_day_exclusive"></param>
        /// <returns></returns>
        public bool GetThroughputCounterStatsForTimePeriod(string counter_name, DateTime start_day_inclusive, DateTime end_day_exclusive, ref int documents, ref int pages){

            // Counts the documents and pages a counter recorded from start inclusive to end
            // exclusive and writes them to the ref arguments. The name is neither pattern-checked
            // nor confirmed to exist: a missing table causes an SQL error, which sets both values
            // to 0 and returns false. Reversed bounds also give 0, 0 and false.
            bool success = false;
            string counter_table = GetThroughputCounterTableName(counter_name);

            if(start_day_inclusive > end_day_exclusive){
                _logger.Error("GetCounterStatsForTimePeriod: Start day cannot be greater than end day");
                documents = 0;
                pages = 0;
                return false;
            }

            // Only calendar dates are compared. When both bounds fall on the same day the end
            // moves one day later and keeps its time of day, so 09:00 to 17:00 on one day becomes
            // 09:00 to 17:00 on the next, a 32-hour window; two equal midnights give exactly 24
            // hours.
            if(start_day_inclusive.Date.Equals(end_day_exclusive.Date))
            {
                end_day_exclusive = end_day_exclusive.AddDays(1); // Get a full day at least
            }

            try {

                using(var cmd = Connection.CreateCommand()){

                    // IFNULL turns the NULL sum of an empty range into 0, and the aggregate always
                    // returns one row, so the loop below runs once. Row Timestamps default to
                    // CURRENT_TIMESTAMP, which SQLite records in UTC, so the bounds need to be UTC
                    // values to line up.
                    cmd.CommandText = "SELECT COUNT(*) as documents, IFNULL(SUM(Pages), 0) as pages FROM " + QuoteIdentifier(counter_table) + " WHERE Timestamp >= @start_day AND Timestamp < @end_day";
                    cmd.Parameters.AddWithValue("@start_day", start_day_inclusive);
                    cmd.Parameters.AddWithValue("@end_day", end_day_exclusive);

                    using(var reader = cmd.ExecuteReader()){

                        while(reader.Read()) {
                            documents = Convert.ToInt32(reader["documents"]);
                            pages = Convert.ToInt32(reader["pages"]);
                        }
                    }

                    success = true;
                }

            } catch(Exception ex){
                _logger.Error(ex, "GetCounterStatsForTimePeriod: SQL error. ", ex.Message);
                documents = 0;
                pages = 0;
            }

            return success;

        }

        /// <summary>
        /// Creates the Throughput counter database tables
        /// </summary>
        private bool CreateThroughputTables(){
            // Drops and recreates ThroughputCounters and ThroughputQuotaAlerts together, so
            // running it loses every counter summary, chain head and alert even when only one of
            // the tables was missing. The per-counter Throughput_ tables are left as they are.
            bool res = false;

            _logger.Info("Creating Throughput database tables");

            using (var transaction = Connection.BeginTransaction())
            {

                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DROP TABLE IF EXISTS ThroughputCounters";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "DROP TABLE IF EXISTS ThroughputQuotaAlerts";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS ThroughputCounters ( 
                                                ID INTEGER PRIMARY KEY NOT NULL, 
                                                Name VARCHAR(64) NOT NULL, 
                                                Created DATETIME DEFAULT CURRENT_TIMESTAMP NOT NULL,
                                                Expires DATETIME NOT NULL,
                                                Quota INTEGER NOT NULL,
                                                PageMode INTEGER DEFAULT 0 NOT NULL, 
                                                CurrentCount INTEGER DEFAULT 0 NOT NULL,
                                                Checksum VARCHAR(64) NOT NULL, 
                                                LicenseInfo TEXT NOT NULL DEFAULT '',
                                                SendMonthlyReport INTEGER DEFAULT 0 NOT NULL,
                                                MonthlyReportDay INTEGER DEFAULT 1 NOT NULL,
                                                LastMonthlyReport DATETIME )";
                        cmd.ExecuteNonQuery();

                        // The alerts reference counter IDs through a foreign key, which SQLite
                        // enforces only when foreign key checking is enabled on the connection.
                        cmd.CommandText = @"CREATE TABLE ThroughputQuotaAlerts (
                                                ID INTEGER PRIMARY KEY NOT NULL, 
                                                CounterID INTEGER NOT NULL,
                                                QuotaThreshold INTEGER NOT NULL,
                                                AlertSent INTEGER DEFAULT 0 NOT NULL,
                                                SentAt DATETIME, 
                                                FOREIGN KEY(CounterID) REFERENCES ThroughputCounters(ID) )";
                        cmd.ExecuteNonQuery();

                    }

                    transaction.Commit();

                    res = true;

                }catch(Exception ex){
                    _logger.Error(ex, "Error creating Throughput database tables");
                    transaction.Rollback();
                }
            }

            return res;

        }

        #endregion

        #region "License file methods"

        /// <summary>
        /// Drops and recreates LicenseFiles with an index on LicenseHash, the column
        /// GetAllThroughputCounters joins counter names against. Seats, ConfirmedHash,
        /// FileIsMissing and FileIsDuplicate take their defaults for rows inserted without them.
        /// </summary>
        private bool CreateLicenseFileTables() {
            bool res = false;

            _logger.Info("Creating license file database tables");

            using (var transaction = Connection.BeginTransaction())
            {

                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DROP TABLE IF EXISTS LicenseFiles";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS LicenseFiles ( 
                                                ID INTEGER PRIMARY KEY NOT NULL, 
                                                Filename VARCHAR(256) NOT NULL, 
                                                FileModDate DATETIME NOT NULL,
                                                LicenseText TEXT NOT NULL, 
                                                LicenseHash VARCHAR(64) NOT NULL,
                                                Seats INTEGER DEFAULT 0 NOT NULL,
                                                ConfirmedHash VARCHAR(64) DEFAULT '' NOT NULL,
                                                FileIsMissing INTEGER DEFAULT 0 NOT NULL,
                                                FileIsDuplicate INTEGER DEFAULT 0 NOT NULL,
                                                Created DATETIME DEFAULT CURRENT_TIMESTAMP NOT NULL,
                                                Expires DATETIME )";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"CREATE INDEX license_hash_idx ON LicenseFiles(LicenseHash)";
                        cmd.ExecuteNonQuery();

                    }

                    transaction.Commit();

                    res = true;

                }catch(Exception ex){
                    _logger.Error(ex, "Error creating license file database tables");
                    transaction.Rollback();
                }
            }

            return res;

        }

        /// <summary>
        /// Returns every stored license file, newest ID first. ConfirmedCount and
        /// LicenseCountWasReset are not stored columns and are always set to "" and false, and
        /// Expires and ConfirmedHash are not read. On error, the rows read so far are returned.
        /// </summary>
        public IList<LicenseFile> GetAllLicenseFiles(){

            var filesList = new List<LicenseFile>();

            try {

                using(var cmd = Connection.CreateCommand()){

                    cmd.CommandText = "SELECT * FROM LicenseFiles";
                    cmd.CommandText += " ORDER BY ID DESC";

                    using(var reader = cmd.ExecuteReader()){

                        while (reader.Read()){
                            filesList.Add(new LicenseFile("", "") {
                                FileIndex = SqliteUtils.SqlValueToInt32(reader["ID"], 0),
                                FileName = SqliteUtils.SqlValueToString(reader["Filename"], ""),
                                ModDate = SqliteUtils.SqlValueToDateTime(reader["FileModDate"]),
                                Text = SqliteUtils.SqlValueToString(reader["LicenseText"], ""),
                                Count = SqliteUtils.SqlValueToInt32(reader["Seats"], 0),
                                IsDuplicate = SqliteUtils.SqlValueToBoolean(reader["FileIsDuplicate"], false),
                                FileIsMissing = SqliteUtils.SqlValueToBoolean(reader["FileIsMissing"], false),
                                ConfirmedCount = "",
                                LicenseCountWasReset = false
                            });
                        }
                    }
                }

            }catch(Exception ex){
                _logger.Error("GetAllLicenseFiles: SQL error. {0}", ex.Message);
            }

            return filesList;
        }

        /// <summary>
        /// Finds a license file by exact name and returns null when none matches or the query
        /// fails; if several rows share the name, the last one read is returned. The pool listing
        /// methods call this once per pool row.
        /// </summary>
        public LicenseFile GetLicenseFile(string filename){

            LicenseFile licenseFile = null;

            try {

                using(var cmd = Connection.CreateCommand()){

                    cmd.CommandText = "SELECT * FROM LicenseFiles";
                    cmd.CommandText += " WHERE FileName = @filename";
                    cmd.Parameters.AddWithValue("@filename", filename);

                    using(var reader = cmd.ExecuteReader()){

                        while (reader.Read())
                        {
                            licenseFile = new LicenseFile("", "") {
                                FileIndex = SqliteUtils.SqlValueToInt32(reader["ID"], 0),
                                FileName = SqliteUtils.SqlValueToString(reader["Filename"], ""),
                                ModDate = SqliteUtils.SqlValueToDateTime(reader["FileModDate"]),
                                Text = SqliteUtils.SqlValueToString(reader["LicenseText"], ""),
                                Count = SqliteUtils.SqlValueToInt32(reader["Seats"], 0),
                                IsDuplicate = SqliteUtils.SqlValueToBoolean(reader["FileIsDuplicate"], false),
                                FileIsMissing = SqliteUtils.SqlValueToBoolean(reader["FileIsMissing"], false),
                                ConfirmedCount = "",
                                LicenseCountWasReset = false
                            };
                        }
                    }
                }

            }catch(Exception ex){
                _logger.Error("GetLicenseFile: SQL error. {0}", ex.Message);
            }

            return licenseFile;
        }

        /// <summary>
        /// Stores a license file with its hash and seat count. It returns false without writing
        /// when a file with the same name is already stored. The check loads the whole table and
        /// compares names with case-sensitive string equality, because the database has no unique
        /// constraint on Filename.
        /// </summary>
        public bool AddLicenseFile(string filename, DateTime mod_date, string license_text, int seat_count){

            bool result = false;

            _logger.Info("Adding license file '{0}' to database", filename);

            if (GetAllLicenseFiles().FirstOrDefault(licFile => licFile.FileName == filename) != null)
            {
                return false;
            }

            // Sanitize license file format tp m match old .NET Base64 implementation
            string licenseHash = CommonFunctions.CalculateHmacHash(license_text, "PriraTor Authority Server");
            // Every character other than ASCII letters and digits is removed from the hash, so the
            // stored value always matches COUNTER_NAME_PATTERN. GetAllThroughputCounters links a
            // counter to its license file by matching the counter's name against this column.
            licenseHash = Regex.Replace(licenseHash, "[^a-z0-9]", "", RegexOptions.IgnoreCase);

            using (var transaction = Connection.BeginTransaction())
            {

                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = @"INSERT INTO LicenseFiles (Filename, FileModDate, LicenseText, LicenseHash, Seats)
                                            VALUES (@filename, @mod_date, @license_text, @hash, @seats)";
                        cmd.Parameters.AddWithValue("@filename", filename);
                        cmd.Parameters.AddWithValue("@mod_date", mod_date);
                        cmd.Parameters.AddWithValue("@license_text", license_text);
                        cmd.Parameters.AddWithValue("@hash", licenseHash);
                        cmd.Parameters.AddWithValue("@seats", seat_count);

                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();

                    result = true;

                }catch(Exception ex){
                    _logger.Error(ex, "Error adding license file '{0}' to database", filename);
                    transaction.Rollback();
                }
                
            }

            return result;
        }

        /// <summary>
        /// Changes only the seat count, matching the row by licenseFile.FileIndex, which
        /// GetAllLicenseFiles and GetLicenseFile fill from the ID column. A FileIndex that matches
        /// no row still commits and returns true.
        /// </summary>
        public bool UpdateLicenseFile(LicenseFile licenseFile, int newSeatcount)
        {

            bool result = false;

            _logger.Info("Updating license file '{0}' in database", licenseFile.FileName);

            using (var transaction = Connection.BeginTransaction())
            {

                try{

                using (var cmd = Connection.CreateCommand())
                {
                    cmd.Transaction = transaction;

                        cmd.CommandText = @"UPDATE LicenseFiles SET Seats = @newSeatCount WHERE ID = @fileIndex";
                        cmd.Parameters.AddWithValue("@fileIndex", licenseFile.FileIndex);
                        cmd.Parameters.AddWithValue("@newSeatCount", newSeatcount);

                    cmd.ExecuteNonQuery();
                }

                    transaction.Commit();

                    result = true;

                }catch(Exception ex){
                    _logger.Error(ex, "Error updating license file '{0}' to database", licenseFile.FileName);
                    transaction.Rollback();
                }
                
            }

            return result;
        }

        /// <summary>
        /// Deletes every row with this filename. The transaction commits only when at least one row
        /// was removed; otherwise it rolls back and returns false. Pools naming this file are left
        /// in place, and DeleteLicensePoolsForLicenseFile removes them separately.
        /// </summary>
        public bool DeleteLicenseFile(string filename){
     
            bool result = false;

            _logger.Info("Deleting license file '{0}' from database", filename);

            using (var transaction = Connection.BeginTransaction())
            {
                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DELETE FROM LicenseFiles WHERE Filename = @filename";
                        cmd.Parameters.AddWithValue("@filename", filename);

                        if(cmd.ExecuteNonQuery() > 0)
                        {
                            transaction.Commit();
                            result = true;

                        }else{
                            transaction.Rollback();
                            _logger.Warn("No such license file '{0}'", filename);
                        }
                    }

                }catch(Exception ex){
                    _logger.Error(ex, "Error deleting license file '{0}' from database", filename);
                    transaction.Rollback();
                }

            }

            return result;
        }

        /// <summary>
        /// Sets or clears the FileIsMissing flag by filename and returns true only when a row
        /// changed.
        /// </summary>
        public bool MarkLicenseFileAsMissing(string filename, bool missing){
                   
            bool result = false;

            using (var transaction = Connection.BeginTransaction())
            {
                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        if(missing){
                            cmd.CommandText = "UPDATE LicenseFiles SET FileIsMissing = 1 WHERE Filename = @filename";
                        }else{
                            // Clearing touches only rows currently marked as missing, so clearing
                            // a file that is already present changes nothing, returns false and
                            // logs the same "No such license file" warning as an unknown name.
                            cmd.CommandText = "UPDATE LicenseFiles SET FileIsMissing = 0 WHERE Filename = @filename AND FileIsMissing = 1";
                        }
 
                        cmd.Parameters.AddWithValue("@filename", filename);

                        if(cmd.ExecuteNonQuery() > 0)
                        {
                            transaction.Commit();
                            result = true;

                        }else{
                            transaction.Rollback();
                            _logger.Warn("No such license file '{0}'", filename);
                        }
                    }

                }catch(Exception ex){
                    _logger.Error(ex, "Error marking license file '{0}' as missing", filename);
                    transaction.Rollback();
                }

            }

            return result;
            
        }

        /// <summary>
        /// Does no database work and reports success.
        /// </summary>
        public bool MarkLicenseFileAsChanged(string filename){
            return true;
        }

        #endregion

        #region "Resource lock methods"

        /// <summary>
        /// Drops and recreates ResourceLocks. The unique index on (Resource, ResourceID) allows
        /// only one lock row per resource pair, which is why both claim methods delete any old row
        /// before inserting.
        /// </summary>
        private bool CreateResourceLockTables() {

            bool res = false;

            _logger.Info("Creating resource lock database tables");

            using (var transaction = Connection.BeginTransaction())
            {

                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DROP TABLE IF EXISTS ResourceLocks";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"CREATE TABLE ResourceLocks ( 
                                                ID INTEGER PRIMARY KEY NOT NULL, 
                                                Resource VARCHAR(256) NOT NULL, 
                                                ResourceID VARCHAR(256) NOT NULL, 
                                                User VARCHAR(256) NOT NULL, 
                                                Machine VARCHAR(256) NOT NULL, 
                                                Created DATETIME DEFAULT CURRENT_TIMESTAMP NOT NULL,
                                                Expires DATETIME )";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"CREATE UNIQUE INDEX resource_lock_idx ON ResourceLocks(Resource, ResourceID)";
                        cmd.ExecuteNonQuery();

                    }

                    transaction.Commit();

                    res = true;

                }catch(Exception ex){
                    _logger.Error(ex, "Error creating resource lock database tables");
                    transaction.Rollback();
                }
            }

            return res;

        }

        /// <summary>
        /// Lists locks, newest first. Without include_expired_locks, rows whose Expires is earlier
        /// than SQLite's CURRENT_TIMESTAMP, which is UTC, are left out. On error, the rows read so
        /// far are returned.
        /// </summary>
        public IList<ResourceLockData> GetAllLocks(bool include_expired_locks)
        {
            var locksList = new List<ResourceLockData>();

            try
            {
                using (var cmd = Connection.CreateCommand())
                {
                    cmd.CommandText = @"SELECT * FROM ResourceLocks";

                    if (!include_expired_locks)
                    {
                        cmd.CommandText += " WHERE Expires >= CURRENT_TIMESTAMP";
                    }

                    cmd.CommandText += " ORDER BY ID DESC";

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            locksList.Add(new ResourceLockData {
                                Resource = SqliteUtils.SqlValueToString(reader["Resource"], ""),
                                ID = SqliteUtils.SqlValueToString(reader["ResourceID"], ""),
                                User = SqliteUtils.SqlValueToString(reader["User"], ""),
                                Machine = SqliteUtils.SqlValueToString(reader["Machine"], ""),
                                Created = SqliteUtils.SqlValueToDateTime(reader["Created"], DateTime.MinValue),
                                Expires = SqliteUtils.SqlValueToDateTime(reader["Expires"], DateTime.MinValue)
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("GetAllLocks: SQL error. {0}", ex.Message);
            }

            return locksList;
        }

        /// <summary>
        /// Claims one resource for a user and machine for length_seconds. The claim succeeds when
        /// no row exists for the pair or the existing row has expired by UTC time. It fails while
        /// any unexpired lock exists, including one held by the same user and machine, so renewing
        /// a lock requires ReleaseLock first. Returns true only when a new row was written.
        /// </summary>
        public bool ClaimLock(string resource, string resource_id, string user, string machine, int length_seconds){

            bool res = false;

            using (var transaction = Connection.BeginTransaction())
            {
                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        // Need to clear existing locks that have expired first
                        cmd.CommandText = "SELECT * FROM ResourceLocks WHERE Resource = @resource AND ResourceID = @resource_id";
                        cmd.Parameters.AddWithValue("@resource", resource);
                        cmd.Parameters.AddWithValue("@resource_id", resource_id);

                        bool missing = false;
                        using(var reader = cmd.ExecuteReader()){

                            if(reader.Read()){

                                var expires = SqliteUtils.SqlValueToDateTime(reader["Expires"]);
                                // Expires was written from DateTime.UtcNow, so it is compared with
                                // UtcNow; a lock that expires exactly now counts as free.
                                missing = DateTime.UtcNow >= expires;

                                if(missing){
                                    _logger.Info("Expired lock will be reclaimed: {0}-{1} by {2} on {3}", resource, resource_id, user, machine);
                                }

                            }else{
                                missing = true;
                            }
                        }

                        // Claim the lock
                        if(missing){

                            // The old row, if any, is deleted first because the unique index would
                            // reject a second row for the same pair. The DELETE and INSERT reuse
                            // @resource and @resource_id bound for the SELECT.
                            cmd.CommandText = "DELETE FROM ResourceLocks WHERE Resource = @resource AND ResourceID = @resource_id";
                            cmd.ExecuteNonQuery();

                            cmd.CommandText = @"INSERT INTO ResourceLocks (Resource, ResourceID, User, Machine, Expires) 
                                                VALUES (@resource, @resource_id, @user, @machine, @expires)";
                            cmd.Parameters.AddWithValue("@user", user);
                            cmd.Parameters.AddWithValue("@machine", machine);
                            // A claim with length_seconds 300 expires five minutes later in UTC; a
                            // zero or negative length writes a lock that has already expired and
                            // can be claimed again at once.
                            cmd.Parameters.AddWithValue("@expires", DateTime.UtcNow.AddSeconds(length_seconds));
                            cmd.ExecuteNonQuery();

                            _logger.Info("Lock claimed: {0}-{1} by {2} on {3}", resource, resource_id, user, machine);
                        }

                        transaction.Commit();

                        // The transaction commits whether or not the lock was free; when it was
                        // not, only the read took place.
                        res = missing;
                    }

                }catch(Exception ex){
                    _logger.Error(ex, "Error claiming resource lock '{0}' '{1}' for {2} on {3}", resource, resource_id, user, machine);
                    transaction.Rollback();
                }
            }

            return res;
        }



        /// <summary>
        /// Method to claim a large number of locks in one go.  Will not claim any lock if one has already been claimed.  Was built for XML Bind.
        /// </summary>
        /// <param name="claims">List of Resources, IDs, Users, Machine to claim locks for</param>
        /// <returns></returns>
        public bool ClaimAllLocks(List<ResourceLockData> claims){

            // Claims all or nothing. If any requested pair has a lock that expires in the future,
            // nothing is written and the result is false; otherwise old rows for every pair are
            // deleted and one row per claim is inserted, each with its own Length in seconds. The
            // lock owner is not considered, so the caller's own unexpired lock also blocks the
            // batch. An empty list produces an empty OR clause that SQLite rejects, and the catch
            // then returns false.
            bool res = false;

            using (var transaction = Connection.BeginTransaction())
            {
                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        // Need to check any of these are locked by someone else
                        string claims_criteria = string.Join(" OR ", claims.Select((claim, index) => "(Resource = @claim_resource" + index + " AND ResourceID = @claim_id" + index + ")"));
                        // Each claim gets numbered parameters, so for two claims the clause reads
                        // (Resource = @claim_resource0 AND ResourceID = @claim_id0) OR (Resource =
                        // @claim_resource1 AND ResourceID = @claim_id1). The DELETE below reuses
                        // the same text and parameters.
                        for (int index = 0; index < claims.Count; index++)
                        {
                            cmd.Parameters.AddWithValue("@claim_resource" + index, claims[index].Resource);
                            cmd.Parameters.AddWithValue("@claim_id" + index, claims[index].ID);
                        }
                        // Expiry is judged here by SQLite's UTC CURRENT_TIMESTAMP rather than the
                        // .NET clock; a lock that expires exactly now already counts as free.
                        cmd.CommandText = "SELECT ID FROM ResourceLocks WHERE (Expires > CURRENT_TIMESTAMP) AND ( " + claims_criteria + " )";
                        _logger.Debug(cmd.CommandText);

                        bool missing = false;
                        using(var reader = cmd.ExecuteReader()){
                            // HasRows is enough, because only the existence of a blocking lock
                            // matters, not its ID.
                            missing = ! reader.HasRows;
                        }

                        // Claim the lock
                        if(missing){

                            cmd.CommandText = "DELETE FROM ResourceLocks WHERE ( " + claims_criteria + " )";
                            _logger.Debug(cmd.CommandText);
                            cmd.ExecuteNonQuery();

                            // Claim all the locks here


                            foreach (var claim in claims)
                            {
                                // Clearing the parameters drops the numbered ones, which are not
                                // needed after the DELETE.
                                cmd.Parameters.Clear();
                                cmd.CommandText = @"INSERT INTO ResourceLocks (Resource, ResourceID, User, Machine, Expires) 
                                                VALUES (@resource, @resource_id, @user, @machine, @expires)";
                                cmd.Parameters.AddWithValue("@resource", claim.Resource);
                                cmd.Parameters.AddWithValue("@resource_id", claim.ID);
                                cmd.Parameters.AddWithValue("@user", claim.User);
                                cmd.Parameters.AddWithValue("@machine", claim.Machine);
                                cmd.Parameters.AddWithValue("@expires", DateTime.UtcNow.AddSeconds(claim.Length));
                                cmd.ExecuteNonQuery();

                                _logger.Info("Lock claimed: {0}-{1} by {2} on {3}", claim.Resource, claim.ID, claim.User, claim.Machine);
                            }

                        }

                        transaction.Commit();

                        // The result is false when the batch was blocked, and the transaction then
                        // commits with no changes.
                        res = missing;
                    }

                }catch(Exception ex){
                    _logger.Error(ex, "Error claiming one or more resource locks with ClaimAllLocks");
                    transaction.Rollback();
                }
            }

            return res;
        }

        /// <summary>
        /// Deletes the lock only when resource, resource ID, user and machine all match, so another
        /// user's lock on the same resource is untouched. Returns true when a row was deleted,
        /// which includes an expired lock that was still stored.
        /// </summary>
        public bool ReleaseLock(string resource, string resource_id, string user, string machine){

            bool res = false;

            using (var transaction = Connection.BeginTransaction())
            {
                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DELETE FROM ResourceLocks WHERE Resource = @resource AND ResourceID = @resource_id AND User = @user AND Machine = @machine";
                        cmd.Parameters.AddWithValue("@resource", resource);
                        cmd.Parameters.AddWithValue("@resource_id", resource_id);
                        cmd.Parameters.AddWithValue("@user", user);
                        cmd.Parameters.AddWithValue("@machine", machine);

                        if(cmd.ExecuteNonQuery() > 0){
                            _logger.Info("Lock released: {0}-{1}", resource, resource_id);
                            res = true;
                        }
                            
                        transaction.Commit();
                    }

                }catch(Exception ex){
                    _logger.Error(ex, "Error releasing resource lock {0}-{1}", resource, resource_id);
                    transaction.Rollback();
                }
            }

            return res;
        }

        /// <summary>
        /// Deletes locks whose Expires lies before SQLite's current UTC time and returns how many
        /// were removed; the result is 0 on error or when nothing had expired.
        /// </summary>
        public int ClearExpiredLocks(){

            int res = 0;

            using (var transaction = Connection.BeginTransaction())
            {
                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DELETE FROM ResourceLocks WHERE CURRENT_TIMESTAMP > Expires";
                        res = cmd.ExecuteNonQuery();

                        if(res > 0){
                            _logger.Debug("Deleted {0} expired resource locks", res);
                        }

                        transaction.Commit();
                    }

                }catch(Exception ex){
                    _logger.Error(ex, "Error clearing expired locks");
                    transaction.Rollback();
                }
            }

            return res;
        }
        #endregion

        #region "Id Counter table methods"

        /// <summary>
        /// Drops and recreates IDCounters. The unique index on CounterName makes an insert with an
        /// existing name fail, and AddIDCounter also checks names before inserting. CounterType
        /// defaults to 1, the ID of the Standard type row.
        /// </summary>
        private bool CreateIDCounterTables()
        {
            bool res = false;

            _logger.Info("Creating ID counter database tables");

            using (var transaction = Connection.BeginTransaction())
            {

                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DROP TABLE IF EXISTS IDCounters";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"CREATE TABLE IDCounters ( 
                                                ID INTEGER PRIMARY KEY NOT NULL, 
                                                CounterName VARCHAR(256) NOT NULL, 
                                                CounterType INTEGER NOT NULL DEFAULT 1, 
                                                Step INTEGER NOT NULL DEFAULT 1, 
                                                Prefix VARCHAR(256) NOT NULL DEFAULT '', 
                                                PaddingWidth INTEGER NOT NULL DEFAULT 0,
                                                CurrentValue INTEGER NOT NULL DEFAULT 1, 
                                                Created DATETIME DEFAULT CURRENT_TIMESTAMP NOT NULL )";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"CREATE UNIQUE INDEX id_counter_idx ON IDCounters(CounterName)";
                        cmd.ExecuteNonQuery();

                    }

                    transaction.Commit();

                    res = true;

                }catch(Exception ex){
                    _logger.Error(ex, "Error creating ID counter database tables");
                    transaction.Rollback();
                }
            }

            return res;
        }

        /// <summary>
        /// Recreates IDCounterTypes with its two rows. Because the table is new and each INSERT
        /// takes the next rowid, Standard gets ID 1 and TimedReset gets ID 2; the rest of the code
        /// treats CounterType == 2 as a timed-reset counter.
        /// </summary>
        private bool CreateIDCounterTypesTables()
        {
            bool res = false;

            _logger.Info("Creating ID counter types database tables");

            using (var transaction = Connection.BeginTransaction())
            {

                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DROP TABLE IF EXISTS IDCounterTypes";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"CREATE TABLE IDCounterTypes ( 
                                                ID INTEGER PRIMARY KEY NOT NULL, 
                                                Name VARCHAR(256) NOT NULL) ";

                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "INSERT INTO IDCounterTypes (Name) VALUES (@standardName)";
                        cmd.Parameters.AddWithValue("@standardName", "Standard");
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "INSERT INTO IDCounterTypes (Name) VALUES (@timedResetName)";
                        cmd.Parameters.AddWithValue("@timedResetName", "TimedReset");
                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();

                    res = true;

                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error creating IDCounterTypes database table");
                    transaction.Rollback();
                }
            }
            return res;
        }

        /// <summary>
        /// Adds the Disabled flag, defaulting to 0, to IDCounters, creating the table first if it
        /// is missing. If that creation fails, the ALTER below fails too and the method returns
        /// false.
        /// </summary>
        private bool AddDisabledColumnIDCounterTables()
        {
            bool res = false;

            _logger.Info("Adding Disabled column to ID counter database table");

            if(!SqliteUtils.TableExists(Connection, "IDCounters")){
                CreateIDCounterTables();
            }            

            using (var transaction = Connection.BeginTransaction())
            {

                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = @"ALTER TABLE IDCounters ADD Disabled INTEGER DEFAULT 0 NOT NULL";
                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();

                    res = true;

                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error adding disabled column ID counter tables");
                    transaction.Rollback();
                }
            }

            return res;
        }

        /// <summary>
        /// Lists every ID counter by ID, disabled ones included. OutputValue is formatted from the
        /// stored CurrentValue, which IncrementIDCounter sets to the last value it issued, so it
        /// shows the latest ID rather than the next one. On error, the rows read so far are
        /// returned.
        /// </summary>
        public IList<IDCounter> GetAllIDCounters()
        {
            var counterList = new List<IDCounter>();

            try
            {
                using (var cmd = Connection.CreateCommand())
                {
                    cmd.CommandText = @"SELECT idc.*
                                        FROM IDCounters idc
                                        ORDER BY ID";

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            counterList.Add(new IDCounter
                            {
                                ID = Convert.ToInt32(reader["ID"]),
                                CounterName = SqliteUtils.SqlValueToString(reader["CounterName"], ""),
                                CounterType = Convert.ToInt32(reader["CounterType"]),
                                Prefix = SqliteUtils.SqlValueToString(reader["Prefix"], ""),
                                PaddingWidth = Convert.ToInt32(reader["PaddingWidth"]),
                                Step = Convert.ToInt32(reader["Step"]),
                                Created = SqliteUtils.SqlValueToDateTime(reader["Created"], DateTime.MinValue),
                                CurrentValue = Convert.ToInt32(reader["CurrentValue"]),
                                Disabled = SqliteUtils.SqlValueToBoolean(reader["Disabled"], false),
                                OutputValue = FormatIDCounterValue(SqliteUtils.SqlValueToString(reader["Prefix"], ""), Convert.ToInt32(reader["PaddingWidth"]), Convert.ToInt32(reader["CurrentValue"]))
                            });
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error("GetAllCounters: SQL error. {0}", ex.Message);
            }

            return counterList;
        }

        /// <summary>
        /// Returns the counter type rows by ID, or the rows read so far on error.
        /// </summary>
        public IList<IDCounterType> GetAllIDCounterTypes()
        {
            var types = new List<IDCounterType>();

            try
            {
                using (var cmd = Connection.CreateCommand())
                {
                    cmd.CommandText = @"SELECT * FROM IDCounterTypes ORDER BY ID";

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            types.Add(new IDCounterType
                            {
                                ID = Convert.ToInt32(reader["ID"]),
                                Name = SqliteUtils.SqlValueToString(reader["Name"], "")
                            });
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error("GetAllCounterTypess: SQL error. {0}", ex.Message);
            }

            return types;
        }

        /// <summary>
        /// Returns the counter with exactly this name, or null when there is none or the query
        /// fails. Disabled counters are found as well, and OutputValue is left for
        /// IncrementIDCounter to fill.
        /// </summary>
        public IDCounter GetIDCounterByName(string counter_name)
        {
            IDCounter counter = null;

            try
            {
                using (var cmd = Connection.CreateCommand())
                {
                    cmd.CommandText = @"SELECT idc.*
                                        FROM IDCounters idc
                                        WHERE CounterName = @counter_name";
                    cmd.Parameters.AddWithValue("@counter_name", counter_name);

                    using (var reader = cmd.ExecuteReader())
                    {
                        // Only the first matching row is read; the unique index on CounterName
                        // allows at most one.
                        if (reader.HasRows && reader.Read())
                        {
                            counter = new IDCounter
                            {
                                ID = Convert.ToInt32(reader["ID"]),
                                CounterName = SqliteUtils.SqlValueToString(reader["CounterName"], ""),
                                CounterType = Convert.ToInt32(reader["CounterType"]),
                                Prefix = SqliteUtils.SqlValueToString(reader["Prefix"], ""),
                                PaddingWidth = Convert.ToInt32(reader["PaddingWidth"]),
                                Step = Convert.ToInt32(reader["Step"]),
                                Disabled = SqliteUtils.SqlValueToBoolean(reader["Disabled"], false),
                                Created = SqliteUtils.SqlValueToDateTime(reader["Created"], DateTime.MinValue),
                                CurrentValue = Convert.ToInt32(reader["CurrentValue"])
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("GetIDCounterByName: SQL error. {0}", ex.Message);
            }

            return counter;
        }

        /// <summary>
        /// Increments the ID Counter and returns the formatted ID generated by the counter. 
        /// Will return the same ID if the same request is made on the same day.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public IDCounter IncrementIDCounter(IDCounterIncrementRequest request)
        {
            // Issues the next ID for a request and repeats it for the same request within a day.
            // The counter's IDCounter_ table logs each request by user, machine and RequestID, and
            // the same three values on the same local calendar day return the logged value instead
            // of incrementing. The Disabled flag is not checked here. An unknown name throws
            // ArgumentException to the caller after rollback; other failures are logged and rolled
            // back.
            IDCounter counter = null;

            using (var transaction = Connection.BeginTransaction())
            {

                try
                {
                    counter = GetIDCounterByName(request.CounterName);
                    if (counter == null)
                    {
                        _logger.Error("IncrementIDCounter: Can't find ID counter named '{0}'", request.CounterName);
                        throw new ArgumentException("No such ID counter: '" + request.CounterName + "'");
                    }

                    var counter_table = GetIDCounterTableName(request.CounterName);

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        // Dates are compared in local time, so a new day starts at local midnight
                        // even though RequestDate defaults to CURRENT_TIMESTAMP in UTC.
                        cmd.CommandText = "SELECT CounterValue FROM " + QuoteIdentifier(counter_table) + " WHERE User = @user AND Machine = @machine AND RequestID = @request_id AND (DATE(RequestDate, 'localtime') = DATE('now', 'localtime'))";
                        cmd.Parameters.AddWithValue("@user", request.User);
                        cmd.Parameters.AddWithValue("@machine", request.Machine);
                        cmd.Parameters.AddWithValue("@request_id", request.RequestID.ToString());

                        var result = cmd.ExecuteScalar();

                        var current_value = 0;

                        // With CurrentValue 41, Step 1, prefix INV and padding 5, the first
                        // request of the day stores 42 and returns INV00042. The same user,
                        // machine and RequestID later that day get INV00042 again, while a new
                        // RequestID gets INV00043.
                        if (result != null)
                        {
                            current_value = Convert.ToInt32(result);
                        }
                        else
                        {
                            // Increment the counter for this day
                            counter.CurrentValue += counter.Step;
                            _logger.Info("Incrementing ID counter '{0}' by {1} to {2}", counter.CounterName, counter.Step, counter.CurrentValue);

                            // The new value is written and the request logged in the same
                            // transaction. The INSERT below reuses @user, @machine and @request_id
                            // bound for the SELECT, and @current_value is added here.
                            cmd.CommandText = "UPDATE IDCounters SET CurrentValue = @current_value WHERE ID = @counter_id";
                            cmd.Parameters.AddWithValue("@current_value", counter.CurrentValue);
                            cmd.Parameters.AddWithValue("@counter_id", counter.ID);
                            cmd.ExecuteNonQuery();

                            // Log the ID request
                            cmd.CommandText = "INSERT INTO " + QuoteIdentifier(counter_table) + " (User, Machine, RequestID, CounterValue) VALUES (@user, @machine, @request_id, @current_value)";
                            cmd.ExecuteNonQuery();

                            current_value = counter.CurrentValue;
                        }

                        // Return the generated ID
                        counter = GetIDCounterByName(request.CounterName);
                        // The counter is read again so the returned object carries the stored
                        // state. OutputValue is built from this request's value, which for a
                        // repeated request is the earlier value, not the current CurrentValue.
                        counter.OutputValue = FormatIDCounterValue(counter, current_value);

                        transaction.Commit();
                    }

                }
                catch (ArgumentException)
                {
                    transaction.Rollback();
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error incrementing ID counter");
                    transaction.Rollback();
                }
            }

            return counter;
        }

        /// <summary>
        /// Normalises the definition, then inserts it and creates the counter's IDCounter_ request
        /// table in one transaction, and returns the stored counter. A name already in use,
        /// disabled or not, throws ArgumentException after rollback; other failures are logged and
        /// give null. The caller's object is changed in place by the clamping below.
        /// </summary>
        public IDCounter AddIDCounter(IDCounter counter)
        {
            IDCounter createdCounter = null;

            // Perform some basic sanitization and validation
            if (counter.CounterType < 1)
            {
                // Types below 1 become 1, the Standard type.
                counter.CounterType = 1;
            }

            // Names are trimmed before the duplicate check, so " INV " and "INV" count as the same
            // name. A null name or prefix throws here, outside the transaction.
            counter.CounterName = counter.CounterName.Trim();
            counter.Prefix = counter.Prefix.Trim();

            // This check runs before the transaction, so its plain Exception goes straight to the
            // caller.
            if (counter.CurrentValue >= Int32.MaxValue)
            {
                throw new Exception("Current value is too large for Int32");
            }

            // Negative starting values become 0, so the first increment then issues 0 + Step.
            counter.CurrentValue = Math.Max(counter.CurrentValue, 0);
            // Padding width and step are clamped to 1..20: a width of 0 becomes 1 and 25 becomes
            // 20; a step of 0 becomes 1 and 30 becomes 20.
            counter.PaddingWidth = Math.Max(Math.Min(counter.PaddingWidth, 20), 1);
            counter.Step = Math.Max(Math.Min(counter.Step, 20), 1);
            // Every new counter starts enabled.
            counter.Disabled = false;

            using (var transaction = Connection.BeginTransaction())
            {

                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        // Check the name doesn't collide with a disabled counter
                        var existingCounter = GetIDCounterByName(counter.CounterName);

                        if (existingCounter != null)
                        {
                            _logger.Warn("Can't create ID counter named '{0}', there is already a counter with that name", counter.CounterName);
                            throw new ArgumentException("Can't create ID counter named '" + counter.CounterName + "', there is already a counter with that name");
                        }

                        cmd.CommandText = @"INSERT INTO IDCounters (CounterName, CounterType, Step, Prefix, PaddingWidth, CurrentValue)
                                            VALUES (@counter_name, @counter_type, @step, @prefix, @padding_width, @current_value)";
                        cmd.Parameters.AddWithValue("@counter_name", counter.CounterName);
                        cmd.Parameters.AddWithValue("@counter_type", counter.CounterType);
                        cmd.Parameters.AddWithValue("@step", counter.Step);
                        cmd.Parameters.AddWithValue("@prefix", counter.Prefix);
                        cmd.Parameters.AddWithValue("@padding_width", counter.PaddingWidth);
                        // @disabled is bound, but the INSERT names no Disabled column, so the
                        // stored flag comes from the column default of 0, which matches the false
                        // set above.
                        cmd.Parameters.AddWithValue("@disabled", counter.Disabled);
                        cmd.Parameters.AddWithValue("@current_value", counter.CurrentValue);
                        cmd.ExecuteNonQuery();

                        // The table name comes from the trimmed counter name and is quoted. The
                        // statement has no IF NOT EXISTS, so an existing IDCounter_ table with
                        // this name makes the CREATE fail and the whole insert roll back.
                        cmd.CommandText = $@"CREATE TABLE {QuoteIdentifier(GetIDCounterTableName(counter.CounterName))} (
                                                    ID INTEGER PRIMARY KEY NOT NULL, 
                                                    User VARCHAR(256) NOT NULL, 
                                                    Machine VARCHAR(256) NOT NULL,
                                                    RequestID VARCHAR(256) NOT NULL,
                                                    CounterValue INTEGER NOT NULL,
                                                    RequestDate DATETIME DEFAULT CURRENT_TIMESTAMP NOT NULL)";
                        cmd.ExecuteNonQuery();

                    }

                    transaction.Commit();

                    // Return the created counter
                    createdCounter = GetIDCounterByName(counter.CounterName);

                    if (createdCounter == null)
                    {
                        throw new Exception("IDCounter is null");
                    }
                }
                catch (ArgumentException)
                {
                    transaction.Rollback();
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error adding ID counter");
                    transaction.Rollback();
                }
            }

            return createdCounter;
        }

        /// <summary>
        /// Starts a fresh request log for a counter and keeps the old one. The request table is
        /// renamed with today's local date in yyyy-MM-dd form as a prefix. The old IDCounters row
        /// takes that dated name, AddIDCounter creates a counter with the original name and a new
        /// empty request table, any timed-reset record moves to the new ID, and the old row is
        /// deleted. Returns the new counter, or null on failure.
        /// </summary>
        public IDCounter ArchiveIDCounterTable(IDCounter counter)
        {
            IDCounter returnCounter = null;
            int previousCounterID = counter.ID;
            string previousCounterName = counter.CounterName;

            using (var transaction = Connection.BeginTransaction())
            {

                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        var currentTableName = GetIDCounterTableName(counter.CounterName);
                        // The dated name keeps the IDCounter_ prefix, so counter INV's old table
                        // becomes the date followed by IDCounter_INV.
                        var newTableName = $"{DateTime.Now:yyyy-MM-dd}{currentTableName}";

                        cmd.CommandText = $@"ALTER TABLE {QuoteIdentifier(currentTableName)} RENAME TO {QuoteIdentifier(newTableName)}";
                        cmd.ExecuteNonQuery();

                        counter.CounterName = newTableName;
                    }

                    // Only the rename belongs to this transaction. The edit, the new counter and
                    // the deletion that follow each commit in their own transactions, so a failure
                    // part way leaves the earlier steps in place.
                    transaction.Commit();

                    // Renaming the old row frees the original name; without it, AddIDCounter's
                    // duplicate-name check would throw.
                    EditIDCounter(counter);

                    counter.CounterName = previousCounterName;

                    // AddIDCounter clamps the carried settings again and keeps CurrentValue, so
                    // numbering continues from the old counter under a new row ID, with Disabled
                    // reset to false.
                    returnCounter = AddIDCounter(counter);

                    // A type 2 counter has a TimedResetIDCounters row keyed by IDCounterID. It is
                    // looked up with the old ID, still held in counter.ID, and pointed at the new
                    // counter's ID.
                    if (counter.CounterType == 2) //type time reset
                    {
                        var timedCounter = GetTimedResetIDCounter(counter.ID);

                        timedCounter.IDCounterID = returnCounter.ID;

                        EditTimedResetIDCounter(timedCounter);
                    }

                    // The old IDCounters row is removed last; its renamed request table stays as
                    // the archive.
                    DeleteIDCounterRecord(previousCounterID.ToString());

                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error archiving ID Counter table");
                    transaction.Rollback();
                }
            }

            return returnCounter;
        }

        /// <summary>
        /// Looks a counter up by ID, given as a string. When no row matches or the query fails, it
        /// returns a new empty IDCounter rather than null, so callers such as DeleteIDCounter
        /// cannot detect absence by checking for null.
        /// </summary>
        public IDCounter GetIDCounter(string idCounterID)
        {
            IDCounter idCounter = new IDCounter();

            try
            {
                using (var cmd = Connection.CreateCommand())
                {

                    cmd.CommandText = "SELECT * FROM IDCounters";
                    cmd.CommandText += " WHERE ID = @idCounterID";
                    cmd.Parameters.AddWithValue("@idCounterID", idCounterID);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            idCounter = new IDCounter
                            {
                                ID = Convert.ToInt32(reader["ID"]),
                                CounterName = SqliteUtils.SqlValueToString(reader["CounterName"], ""),
                                CounterType = Convert.ToInt32(reader["CounterType"]),
                                Prefix = SqliteUtils.SqlValueToString(reader["Prefix"], ""),
                                PaddingWidth = Convert.ToInt32(reader["PaddingWidth"]),
                                Step = Convert.ToInt32(reader["Step"]),
                                Created = SqliteUtils.SqlValueToDateTime(reader["Created"], DateTime.MinValue),
                                CurrentValue = Convert.ToInt32(reader["CurrentValue"]),
                                Disabled = SqliteUtils.SqlValueToBoolean(reader["Disabled"], false),
                                OutputValue = FormatIDCounterValue(SqliteUtils.SqlValueToString(reader["Prefix"], ""), Convert.ToInt32(reader["PaddingWidth"]), Convert.ToInt32(reader["CurrentValue"]))
                            };

                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error("GetAllCounters: SQL error. {0}", ex.Message);
            }

            return idCounter;
        }

        /// <summary>
        /// Overwrites every editable column of the row with this ID from the object, without the
        /// clamping AddIDCounter applies, and returns the same object whether or not the update
        /// succeeded; errors are only logged. Changing CounterName here does not rename the
        /// IDCounter_ table.
        /// </summary>
        public IDCounter EditIDCounter(IDCounter counter)
        {
            using (var transaction = Connection.BeginTransaction())
            {

                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = @"UPDATE IDCounters SET 
                                            CounterName = @counter_name,
                                            CounterType = @counter_type,
                                            Step = @step,
                                            Prefix = @prefix,
                                            PaddingWidth = @padding_width,
                                            CurrentValue = @current_value,
                                            Disabled = @disabled
                                            WHERE ID = @counter_id";

                        cmd.Parameters.AddWithValue("@counter_id", counter.ID);
                        cmd.Parameters.AddWithValue("@counter_name", counter.CounterName);
                        cmd.Parameters.AddWithValue("@counter_type", counter.CounterType);
                        cmd.Parameters.AddWithValue("@step", counter.Step);
                        cmd.Parameters.AddWithValue("@prefix", counter.Prefix);
                        cmd.Parameters.AddWithValue("@padding_width", counter.PaddingWidth);
                        cmd.Parameters.AddWithValue("@disabled", counter.Disabled);
                        cmd.Parameters.AddWithValue("@current_value", counter.CurrentValue);

                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error editing ID Counter");
                    transaction.Rollback();
                }
            }

            return counter;
        }

        /// <summary>
        /// Removes a counter in three separate steps: its timed-reset record when CounterType is 2,
        /// its IDCounter_ request table, and its IDCounters row. A failure to drop the table is
        /// logged but does not stop the row deletion, and the returned bool reflects only that last
        /// step.
        /// </summary>
        public bool DeleteIDCounter(string idCounterId)
        {
            var counter = GetIDCounter(idCounterId);

            if (counter.CounterType == 2) //delete the timed reset entry if the id counter is TimedReset type
            {
                DeleteTimedResetIDCounter(counter.ID);
            }

            using (var transaction = Connection.BeginTransaction())
            {

                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DROP TABLE " + QuoteIdentifier(GetIDCounterTableName(counter.CounterName));

                        cmd.ExecuteNonQuery();
                        transaction.Commit();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error deleting ID Counter");
                    transaction.Rollback();
                }
            }

            return DeleteIDCounterRecord(idCounterId);
        }

        /// <summary>
        /// Deletes only the IDCounters row and leaves the request table in place. Returns true also
        /// when the ID matched nothing.
        /// </summary>
        public bool DeleteIDCounterRecord(string idCounterId)
        {
            using (var transaction = Connection.BeginTransaction())
            {

                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DELETE FROM IDCounters WHERE ID = @idCounterId";
                        cmd.Parameters.AddWithValue("@idCounterId", idCounterId);
                        cmd.ExecuteNonQuery();

                        transaction.Commit();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error deleting ID Counter");
                    transaction.Rollback();
                    return false;
                }
            }

            return true;
        }

        #endregion

        #region Timed ID Counter
        /// <summary>
        /// Drops and recreates TimedResetIDCounters, where each row links reset data to an
        /// IDCounters row through IDCounterID. No foreign key or unique index enforces that link.
        /// </summary>
        private bool CreateTimedIDCountersTables()
        {
            bool res = false;

            _logger.Info("Creating Timed ID counter database tables");

            using (var transaction = Connection.BeginTransaction())
            {

                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DROP TABLE IF EXISTS TimedResetIDCounters";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"CREATE TABLE TimedResetIDCounters ( 
                                                ID INTEGER PRIMARY KEY NOT NULL, 
                                                IDCounterID INTEGER NOT NULL,
                                                ResetCount INTEGER NOT NULL DEFAULT 0,
                                                OriginalValue INTEGER NOT NULL, 
                                                ResetPeriod VARCHAR(256) NOT NULL,
                                                ResetDate DATETIME NOT NULL)";
                        cmd.ExecuteNonQuery();

                    }

                    transaction.Commit();

                    res = true;

                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error creating Timed ID counter database tables");
                    transaction.Rollback();
                }
            }

            return res;
        }

        /// <summary>
        /// Inserts a timed-reset record and returns it read back by IDCounterID.
        /// GetTimedResetIDCounter never returns null, so after a successful insert the result is
        /// the last row stored for that ID counter. An insert failure is logged and gives null.
        /// </summary>
        public TimedResetIDCounter AddTimedResetIDCounter(TimedResetIDCounter timedResetIDCounter)
        {
            TimedResetIDCounter createdCounter = null;

            using (var transaction = Connection.BeginTransaction())
            {

                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = @"INSERT INTO TimedResetIDCounters (IDCounterID, ResetCount, OriginalValue, ResetDate, ResetPeriod)
                                            VALUES (@idCounterID, @resetCount, @originalValue, @resetDate, @resetPeriod)";
                        cmd.Parameters.AddWithValue("@idCounterID", timedResetIDCounter.IDCounterID);
                        cmd.Parameters.AddWithValue("@resetCount", timedResetIDCounter.ResetCount);
                        cmd.Parameters.AddWithValue("@originalValue", timedResetIDCounter.OriginalValue);
                        cmd.Parameters.AddWithValue("@resetDate", timedResetIDCounter.ResetDate);
                        cmd.Parameters.AddWithValue("@resetPeriod", timedResetIDCounter.ResetPeriod);

                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();

                    // Return the created counter
                    createdCounter = GetTimedResetIDCounter(timedResetIDCounter.IDCounterID);

                    if (createdCounter == null)
                    {
                        throw new Exception("TimedResetIDCounter is null");
                    }

                }
                catch (ArgumentException)
                {
                    transaction.Rollback();
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error adding ID counter");
                    transaction.Rollback();
                }
            }

            return createdCounter;
        }

        /// <summary>
        /// Lists all timed-reset rows by ID, or the rows read so far on error.
        /// </summary>
        public IList<TimedResetIDCounter> GetAllTimedResetIDCounters()
        {
            var counterList = new List<TimedResetIDCounter>();

            try
            {
                using (var cmd = Connection.CreateCommand())
                {
                    cmd.CommandText = @"SELECT * FROM TimedResetIDCounters ORDER BY ID";

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            counterList.Add(new TimedResetIDCounter
                            {
                                ID = Convert.ToInt32(reader["ID"]),
                                IDCounterID = Convert.ToInt32(reader["IDCounterID"]),
                                OriginalValue = Convert.ToInt32(reader["OriginalValue"]),
                                ResetCount = Convert.ToInt32(reader["ResetCount"]),
                                ResetDate = SqliteUtils.SqlValueToDateTime(reader["ResetDate"]),
                                ResetPeriod = SqliteUtils.SqlValueToString(reader["ResetPeriod"], "")
                            });
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error("GetAllCounters: SQL error. {0}", ex.Message);
            }

            return counterList;
        }

        /// <summary>
        /// Finds the timed-reset record of an ID counter by IDCounterID, not by the record's own
        /// ID. With no match or on error it returns a new empty object, so absence cannot be
        /// detected by checking for null; with several matches, the last one read wins.
        /// </summary>
        public TimedResetIDCounter GetTimedResetIDCounter(int idCounterID)
        {
            TimedResetIDCounter timedResetIDCounter = new TimedResetIDCounter();

            try
            {
                using (var cmd = Connection.CreateCommand())
                {

                    cmd.CommandText = "SELECT * FROM TimedResetIDCounters";
                    cmd.CommandText += " WHERE IDCounterID = @idCounterID";
                    cmd.Parameters.AddWithValue("@idCounterID", idCounterID);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            timedResetIDCounter = new TimedResetIDCounter
                            {
                                ID = Convert.ToInt32(reader["ID"]),
                                IDCounterID = Convert.ToInt32(reader["IDCounterID"]),
                                ResetCount = Convert.ToInt32(reader["ResetCount"]),
                                OriginalValue = Convert.ToInt32(reader["OriginalValue"]),
                                ResetDate = SqliteUtils.SqlValueToDateTime(reader["ResetDate"], DateTime.MinValue),
                                ResetPeriod = SqliteUtils.SqlValueToString(reader["ResetPeriod"], "")
                            };

                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error("Get Timed Reset Counter: SQL error. {0}", ex.Message);
            }

            return timedResetIDCounter;
        }

        /// <summary>
        /// Updates the record whose own ID matches, including its IDCounterID, which
        /// ArchiveIDCounterTable uses to move a record to a new counter. Errors are logged, and the
        /// input object is returned in every case.
        /// </summary>
        public TimedResetIDCounter EditTimedResetIDCounter(TimedResetIDCounter timedResetIDCounter)
        {
            using (var transaction = Connection.BeginTransaction())
            {

                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = @"UPDATE TimedResetIDCounters SET 
                                            resetCount = @resetCount,
                                            OriginalValue = @originalValue,
                                            ResetDate = @resetDate,
                                            ResetPeriod = @resetPeriod,
                                            IDCounterID = @idCounterID
                                            WHERE ID = @id";

                        cmd.Parameters.AddWithValue("@id", timedResetIDCounter.ID.ToString());
                        cmd.Parameters.AddWithValue("@resetCount", timedResetIDCounter.ResetCount);
                        cmd.Parameters.AddWithValue("@idCounterID", timedResetIDCounter.IDCounterID);
                        cmd.Parameters.AddWithValue("@originalValue", timedResetIDCounter.OriginalValue);
                        cmd.Parameters.AddWithValue("@resetDate", timedResetIDCounter.ResetDate);
                        // ResetPeriod is passed through ToString(), so a null ResetPeriod throws
                        // before the UPDATE runs and ends in the catch.
                        cmd.Parameters.AddWithValue("@resetPeriod", timedResetIDCounter.ResetPeriod.ToString());

                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error editing Timed reset ID Counter");
                    transaction.Rollback();
                }
            }

            return timedResetIDCounter;
        }

        /// <summary>
        /// Deletes the timed-reset records of one ID counter. The argument is matched against
        /// IDCounterID, the owning counter's ID, which is the value DeleteIDCounter passes.
        /// </summary>
        public bool DeleteTimedResetIDCounter(int timed_reset_counter_id)
        {
            using (var transaction = Connection.BeginTransaction())
            {

                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DELETE FROM TimedResetIDCounters WHERE IDCounterID = " + timed_reset_counter_id;

                        cmd.ExecuteNonQuery();
                        transaction.Commit();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error deleting timed reset ID Counter");
                    transaction.Rollback();
                    return false;
                }
            }

            return true;
        }

        #endregion

        #region Users Database
        /// <summary>
        /// Replaces the Users table with the users listed in settings, copying each username and
        /// password as given. It runs in one transaction, so either every user is copied or none
        /// is. Role and AccessibleTabs are added later by their own migrations, with column
        /// defaults.
        /// </summary>
        private bool MoveUsersToDB() {

            bool res = false;

            _logger.Info("Migrating Users to database");

            using (var transaction = Connection.BeginTransaction())
            {

                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DROP TABLE IF EXISTS Users";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"CREATE TABLE Users ( 
                                                ID INTEGER PRIMARY KEY NOT NULL, 
                                                Username VARCHAR(256) NOT NULL, 
                                                Password VARCHAR(256) NOT NULL, 
                                                Created DATETIME DEFAULT CURRENT_TIMESTAMP NOT NULL)";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"INSERT INTO Users (Username, Password) VALUES (@username, @password)";
                        // Each name from GetUserNames is looked up with FindUser; if a lookup
                        // returns null, the property read throws and the whole copy rolls back.
                        foreach(var un in _userSettings.GetUserNames()) {

                            var user = _userSettings.FindUser(un);

                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@username", user.Username);
                            cmd.Parameters.AddWithValue("@password", user.Password);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();

                    res = true;

                }catch(Exception ex){
                    _logger.Error(ex, "Error migrating users to databases");
                    transaction.Rollback();
                }
            }

            return res;

        }

         /// <summary>
         /// Drops and recreates UserSetting, a table of name and value pairs per username; this
         /// class only creates it.
         /// </summary>
         private bool CreateUserSettingsTable() {

            bool res = false;

            _logger.Info("Creating UserSettings table");

            using (var transaction = Connection.BeginTransaction())
            {

                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DROP TABLE IF EXISTS UserSetting";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"CREATE TABLE UserSetting ( 
                                                ID INTEGER PRIMARY KEY NOT NULL, 
                                                Username VARCHAR(256) NOT NULL, 
                                                Name VARCHAR(256) NOT NULL, 
                                                Value VARCHAR(256) NOT NULL, 
                                                Created DATETIME DEFAULT CURRENT_TIMESTAMP NOT NULL)";
                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();

                    res = true;

                }catch(Exception ex){
                    _logger.Error(ex, "Error migrating users to databases");
                    transaction.Rollback();
                }
            }

            return res;

        }

        /// <summary>
        /// Adds Role to Users, first rebuilding Users from settings when the table is missing.
        /// Existing rows receive the column default. Returns false when the column already exists,
        /// because the ALTER then fails.
        /// </summary>
        private bool AddRoleColumnToUsersTable()
        {
            bool res = false;

            _logger.Info("Adding Role column to users database table");

            // Make sure tables exists
            if(!SqliteUtils.TableExists(Connection, "Users")){
                MoveUsersToDB();
            }            

            using (var transaction = Connection.BeginTransaction())
            {

                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        // The rows' Role value comes from this DEFAULT clause.
                        cmd.CommandText = @"ALTER TABLE Users ADD Role VARCHAR(255) DEFAULT Admin NOT NULL";
                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();

                    res = true;

                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error adding Role column to Users table");
                    transaction.Rollback();
                }
            }

            return res;
        }

        /// <summary>
        /// Adds AccessibleTabs to Users, first rebuilding Users from settings when the table is
        /// missing. Existing users receive the default comma-separated pair of tab names. Returns
        /// false when the column already exists.
        /// </summary>
        private bool AddAccessibleTabsColumnToUsersTable()
        {
            bool res = false;

            _logger.Info("Adding AccessibleTabs column to users database table");

            // Make sure tables exists
            if(!SqliteUtils.TableExists(Connection, "Users")){
                MoveUsersToDB();
            }            

            using (var transaction = Connection.BeginTransaction())
            {

                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = @"ALTER TABLE Users ADD AccessibleTabs VARCHAR(255) DEFAULT 'ServerStatusTab,LicensesTab' NOT NULL";
                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();

                    res = true;

                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error adding AccessibleTabs column to Users table");
                    transaction.Rollback();
                }
            }

            return res;
        }

        #endregion       

        #region Pools

        /// <summary>
        /// Drops and recreates Pools. A pool refers to its license file by the LicenseFileName text
        /// rather than by a LicenseFiles ID, and LicenseCount defaults to 1.
        /// </summary>
        private bool CreatePoolsTable() {

            bool res = false;

            _logger.Info("Migrating Pools to database");

            using (var transaction = Connection.BeginTransaction())
            {

                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DROP TABLE IF EXISTS Pools";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"CREATE TABLE Pools ( 
                                                ID INTEGER PRIMARY KEY NOT NULL, 
                                                Name VARCHAR(256) NOT NULL, 
                                                Notes VARCHAR(256), 
                                                LicenseFileName VARCHAR(256) NOT NULL, 
                                                LicenseCount INTEGER NOT NULL DEFAULT 1)";
                        cmd.ExecuteNonQuery();

                    }

                    transaction.Commit();

                    res = true;

                }catch(Exception ex){
                    _logger.Error(ex, "Error creating Pools table");
                    transaction.Rollback();
                }
            }

            return res;

        }

        /// <summary>
        /// Returns the pools tied to one license file name, in the order SQLite yields them. For
        /// each row it runs two more queries, GetMachinesInPool and GetLicenseFile, while this
        /// reader is still open. Unlike GetAllLicensePools it does not fill LicenseFileIndex. On
        /// error, the pools read so far are returned.
        /// </summary>
        public IList<LicensePool> GetAllLicensePoolsForLicenseFile(string licenseFileName){

            var poolsList = new List<LicensePool>();

            try {

                using(var cmd = Connection.CreateCommand()){

                    cmd.CommandText = "SELECT * FROM Pools";
                    cmd.CommandText += " WHERE LicenseFileName = @licenseFileName";

                    cmd.Parameters.AddWithValue("@licenseFileName", licenseFileName);

                    using(var reader = cmd.ExecuteReader()){

                        while (reader.Read()){
                            // Machines holds only machine names, sorted descending by
                            // GetMachinesInPool; License is null when no license file has that
                            // name.
                            poolsList.Add(new LicensePool{
                                PoolIndex = SqliteUtils.SqlValueToInt32(reader["ID"], 0),
                                Name = SqliteUtils.SqlValueToString(reader["Name"],""),
                                Notes = SqliteUtils.SqlValueToString(reader["Notes"], ""),
                                LicenseFileName = SqliteUtils.SqlValueToString(reader["LicenseFileName"],""),
                                LicenseCount = SqliteUtils.SqlValueToInt32(reader["LicenseCount"], 0),
                                Machines = this.GetMachinesInPool(SqliteUtils.SqlValueToInt32(reader["ID"], 0)).Select(machine => machine.MachineName).ToList(),
                                License = this.GetLicenseFile(SqliteUtils.SqlValueToString(reader["LicenseFileName"],""))
                            });
                        }
                    }
                }

            }catch(Exception ex){
                _logger.Error("GetAllLocks: SQL error. {0}", ex.Message);
            }

            return poolsList;

        }

        /// <summary>
        /// Returns all pools, newest ID first, each with its machine names and its license file.
        /// LicenseFileIndex is copied from the license when one is found and otherwise keeps its
        /// default.
        /// </summary>
        public IList<LicensePool> GetAllLicensePools(){

            var poolsList = new List<LicensePool>();

            try {

                using(var cmd = Connection.CreateCommand()){

                    cmd.CommandText = "SELECT * FROM Pools";
                    cmd.CommandText += " ORDER BY ID DESC";

                    using(var reader = cmd.ExecuteReader()){

                        while (reader.Read()){
                            var pool = new LicensePool{
                                PoolIndex = SqliteUtils.SqlValueToInt32(reader["ID"], 0),
                                Name = SqliteUtils.SqlValueToString(reader["Name"],""),
                                Notes = SqliteUtils.SqlValueToString(reader["Notes"], ""),
                                LicenseFileName = SqliteUtils.SqlValueToString(reader["LicenseFileName"],""),
                                LicenseCount = SqliteUtils.SqlValueToInt32(reader["LicenseCount"], 0),
                                Machines = this.GetMachinesInPool(SqliteUtils.SqlValueToInt32(reader["ID"], 0)).Select(machine => machine.MachineName).ToList(),
                                License = this.GetLicenseFile(SqliteUtils.SqlValueToString(reader["LicenseFileName"],""))
                            };
                            if(pool.License != null){
                                pool.LicenseFileIndex = pool.License.FileIndex;
                            }
                            poolsList.Add(pool);
                        }
                    }
                }

            }catch(Exception ex){
                _logger.Error("GetAllLocks: SQL error. {0}", ex.Message);
            }

            return poolsList;

        }

        /// <summary>
        /// Inserts a pool and returns it as read back from the database. Null or empty notes and
        /// license file names become "", so the lookup at the end compares against the value
        /// actually stored.
        /// </summary>
        public LicensePool AddLicensePool(string poolName, string licenseFileName, int licenseCount, string notes){
            
            _logger.Info("Adding license pool '{0}' to database", poolName);

            if(string.IsNullOrEmpty(notes)){
                notes = "";
            }

            if (string.IsNullOrEmpty(licenseFileName))
            {
                licenseFileName = "";
            }

            using (var transaction = Connection.BeginTransaction())
            {

                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = @"INSERT INTO Pools (Name, Notes, LicenseFileName, LicenseCount)
                                            VALUES (@name, @notes, @licenseFileName, @licenseCount)";
                        cmd.Parameters.AddWithValue("@name", poolName);
                        cmd.Parameters.AddWithValue("@notes", notes);
                        cmd.Parameters.AddWithValue("@licenseFileName", licenseFileName);
                        cmd.Parameters.AddWithValue("@licenseCount", licenseCount);
                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();

                }catch(Exception ex){
                    _logger.Error(ex, "Error adding license pool '{0}' to database", poolName);
                    transaction.Rollback();
                }
                
            }

            // refresh
            GetAllLicensePools();

            // GetAllLicensePools sorts by descending ID, so among pools sharing the name and
            // license file the first match is the newest, normally the row just inserted. If the
            // insert failed, an older pool with the same pair, or null, is returned. The call just
            // above discards its result.
            return GetAllLicensePools().FirstOrDefault(pool => pool.Name == poolName && pool.LicenseFileName == licenseFileName);
        }

        /// <summary>
        /// Overwrites the name, notes, license file name and count of the pool with this PoolIndex.
        /// Null notes are stored as "". A null LicenseFileName makes the update fail, and that
        /// failure is only logged. The input object is returned either way, so success cannot be
        /// read from the result.
        /// </summary>
        public LicensePool UpdateLicensePool(LicensePool licensePool)
        {

            _logger.Info("Adding license pool '{0}' to database", licensePool.Name);

            using (var transaction = Connection.BeginTransaction())
            {

                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = @"UPDATE Pools SET Name = @name, Notes = @notes, LicenseFileName = @licenseFileName, LicenseCount = @licenseCount WHERE ID = @poolIndex";
                        cmd.Parameters.AddWithValue("@poolIndex", licensePool.PoolIndex);
                        cmd.Parameters.AddWithValue("@name", licensePool.Name);
                        cmd.Parameters.AddWithValue("@notes", licensePool.Notes ?? "");
                        cmd.Parameters.AddWithValue("@licenseFileName", licensePool.LicenseFileName);
                        cmd.Parameters.AddWithValue("@licenseCount", licensePool.LicenseCount);

                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();

                }catch(Exception ex){
                    _logger.Error(ex, "Error updating license pool '{0}' to database", licensePool.Name);
                    transaction.Rollback();
                }
                
            }

            return licensePool;
        }

        /// <summary>
        /// Deletes the pool's machines in their own transaction, then the pool row, so if the
        /// second step fails the machines are already gone. Clients rows with this PoolIndex are
        /// not touched. Returns true even when no pool had this index.
        /// </summary>
        public bool DeleteLicensePool(int poolIndex){
     
            bool result = false;

            _logger.Info("Deleting license pool '{0}' from database", poolIndex);

            DeleteAllMachinesInPool(poolIndex);

            using (var transaction = Connection.BeginTransaction())
            {
                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DELETE FROM Pools WHERE ID = @poolIndex";
                        cmd.Parameters.AddWithValue("@poolIndex", poolIndex);

                        cmd.ExecuteNonQuery();

                        transaction.Commit();
                        result = true;
                    }

                }catch(Exception ex){
                    _logger.Error(ex, "Error deleting license file '{0}' from database", poolIndex);
                    transaction.Rollback();
                }

            }

            return result;
        }

        /// <summary>
        /// Deletes each pool linked to the file name through DeleteLicensePool and stops with false
        /// at the first failure; pools deleted before that stay deleted. With no matching pools it
        /// returns true.
        /// </summary>
        public bool DeleteLicensePoolsForLicenseFile(string licenseFileName)
        {
            bool result = true;

            _logger.Info("Deleting license file pools '{0}' from database", licenseFileName);

            foreach (var item in GetAllLicensePoolsForLicenseFile(licenseFileName))
            {
                if (!DeleteLicensePool(item.PoolIndex))
                {
                    return false;
                }
            }

            return result;
        }

        #endregion

        #region Clients

        /// <summary>
        /// Drops and recreates Clients, where each row ties a computer, domain and user to a pool
        /// through PoolIndex; LastCheck and ConnectedSince default to the insert time.
        /// </summary>
        private bool CreateClientsTable() {

            bool res = false;

            _logger.Info("Migrating Clients to database");

            using (var transaction = Connection.BeginTransaction())
            {

                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DROP TABLE IF EXISTS Clients";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"CREATE TABLE Clients ( 
                                                ID INTEGER PRIMARY KEY NOT NULL,
                                                PoolIndex INTEGER NOT NULL, 
                                                ComputerName VARCHAR(256) NOT NULL, 
                                                DomainName VARCHAR(256) NOT NULL, 
                                                UserName VARCHAR(256) NOT NULL, 
                                                LastCheck DATETIME DEFAULT CURRENT_TIMESTAMP NOT NULL,
                                                ConnectedSince DATETIME DEFAULT CURRENT_TIMESTAMP NOT NULL)";
                        cmd.ExecuteNonQuery();

                    }

                    transaction.Commit();

                    res = true;

                }catch(Exception ex){
                    _logger.Error(ex, "Error creating Clients table");
                    transaction.Rollback();
                }
            }

            return res;

        }

        /// <summary>
        /// Returns the clients of one pool in the order SQLite yields them, or the rows read so far
        /// on error.
        /// </summary>
        public IList<ClientDetails> GetAllLicenseFileClients(int poolIndex){

            var clientsList = new List<ClientDetails>();

            try {

                using(var cmd = Connection.CreateCommand()){

                    cmd.CommandText = "SELECT * FROM Clients";
                    cmd.CommandText += " WHERE PoolIndex = @poolIndex";

                    cmd.Parameters.AddWithValue("@poolIndex", poolIndex);

                    using(var reader = cmd.ExecuteReader()){

                        while (reader.Read()){
                            clientsList.Add(new ClientDetails{
                                ClientIndex = SqliteUtils.SqlValueToInt32(reader["ID"], 0),
                                ComputerName = SqliteUtils.SqlValueToString(reader["ComputerName"],""),
                                DomainName = SqliteUtils.SqlValueToString(reader["DomainName"], ""),
                                UserName = SqliteUtils.SqlValueToString(reader["UserName"],""),
                                LastCheck = SqliteUtils.SqlValueToDateTime(reader["LastCheck"]),
                                ConnectedSince = SqliteUtils.SqlValueToDateTime(reader["ConnectedSince"])

                            });
                        }
                    }
                }

            }catch(Exception ex){
                _logger.Error("GetAllLocks: SQL error. {0}", ex.Message);
            }

            return clientsList;

        }

        #endregion

        #region Machines

        /// <summary>
        /// Drops and recreates Machines, where each row is a machine name under a pool ID. There is
        /// no unique constraint, so the same name can appear twice in a pool.
        /// </summary>
        private bool CreateMachinesTable() {

            bool res = false;

            _logger.Info("Migrating Machines to database");

            using (var transaction = Connection.BeginTransaction())
            {

                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DROP TABLE IF EXISTS Machines";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"CREATE TABLE Machines ( 
                                                ID INTEGER PRIMARY KEY NOT NULL, 
                                                PoolId INTEGER NOT NULL,
                                                MachineName VARCHAR(256) NOT NULL)";
                        cmd.ExecuteNonQuery();

                    }

                    transaction.Commit();

                    res = true;

                }catch(Exception ex){
                    _logger.Error(ex, "Error creating Machines table");
                    transaction.Rollback();
                }
            }

            return res;

        }

        /// <summary>
        /// Returns one pool's machines sorted by name, descending. A Machine carries only the pool
        /// index and the name, so duplicate rows look identical.
        /// </summary>
        public IList<Machine> GetMachinesInPool(int poolIndex){

            var machineList = new List<Machine>();

            try {

                using(var cmd = Connection.CreateCommand()){

                    cmd.CommandText = "SELECT * FROM Machines WHERE PoolId = @poolIndex";
                    cmd.CommandText += " ORDER BY MachineName DESC";

                    cmd.Parameters.AddWithValue("@poolIndex", poolIndex);

                    using(var reader = cmd.ExecuteReader()){

                        while (reader.Read()){
                            machineList.Add(new Machine{
                                PoolIndex = SqliteUtils.SqlValueToInt32(reader["PoolId"], 0),
                                MachineName = SqliteUtils.SqlValueToString(reader["MachineName"],"")
                            });
                        }
                    }
                }

            }catch(Exception ex){
                _logger.Error("GetAllLocks: SQL error. {0}", ex.Message);
            }

            return machineList;

        }

        /// <summary>
        /// Inserts a machine into a pool without checking for duplicates or that the pool exists.
        /// It then returns the first entry with that name from GetMachinesInPool, or null if none
        /// is found. The GetAllLicensePools call before the return loads the pools and discards
        /// them.
        /// </summary>
        public Machine AddMachine(string machineName, int poolIndex){
            
            _logger.Info("Adding Machine '{0}' to database", machineName);

            using (var transaction = Connection.BeginTransaction())
            {

                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = @"INSERT INTO Machines (PoolId, MachineName)
                                            VALUES (@poolIndex, @machineName)";
                        cmd.Parameters.AddWithValue("@machineName", machineName);
                        cmd.Parameters.AddWithValue("@poolIndex", poolIndex);
                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();

                }catch(Exception ex){
                    _logger.Error(ex, "Error adding license pool '{0}' to database", machineName);
                    transaction.Rollback();
                }
                
            }

            // refresh
            GetAllLicensePools();

            return GetMachinesInPool(poolIndex).FirstOrDefault(machine => machine.MachineName == machineName);
        }

        /// <summary>
        /// Deletes every machine of a pool and returns true whenever no exception occurred,
        /// including when the pool had no machines.
        /// </summary>
        public bool DeleteAllMachinesInPool(int poolIndex){
     
            bool result = false;

            _logger.Info("Deleting Machines from pool index '{0}' from database", poolIndex);

            using (var transaction = Connection.BeginTransaction())
            {
                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DELETE FROM Machines WHERE PoolId = @poolIndex";
                        cmd.Parameters.AddWithValue("@poolIndex", poolIndex);

                        cmd.ExecuteNonQuery();

                        transaction.Commit();
                        result = true;
                    }

                }catch(Exception ex){
                    _logger.Error(ex, "Error deleting machines '{0}' from database", poolIndex);
                    transaction.Rollback();
                }

            }

            return result;
        }

        /// <summary>
        /// Removes every entry with this name from the pool; returns true even when nothing
        /// matched.
        /// </summary>
        public bool DeleteMachine(int poolIndex, string machineName){
     
            bool result = false;

            _logger.Info("Deleting Machines '{0}' from database", machineName);

            using (var transaction = Connection.BeginTransaction())
            {
                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DELETE FROM Machines WHERE PoolId = @poolIndex AND MachineName = @machineName";
                        cmd.Parameters.AddWithValue("@poolIndex", poolIndex);
                        cmd.Parameters.AddWithValue("@machineName", machineName);

                        cmd.ExecuteNonQuery();

                        transaction.Commit();
                        result = true;
                    }

                }catch(Exception ex){
                    _logger.Error(ex, "Error deleting machine '{0}' from database", machineName);
                    transaction.Rollback();
                }

            }

            return result;
        }

        #endregion

        #region On Hold Machines

        /// <summary>
        /// Drops and recreates OnHoldMachines, one row per hold with its release time, which
        /// defaults to the insert time.
        /// </summary>
        private bool CreateOnHoldTable() {

            bool res = false;

            _logger.Info("Migrating OnHoldMachines to database");

            using (var transaction = Connection.BeginTransaction())
            {

                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DROP TABLE IF EXISTS OnHoldMachines";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = @"CREATE TABLE OnHoldMachines ( 
                                                ID INTEGER PRIMARY KEY NOT NULL, 
                                                MachineName VARCHAR(256) NOT NULL, 
                                                ReleaseTime DATETIME DEFAULT CURRENT_TIMESTAMP NOT NULL)";
                        cmd.ExecuteNonQuery();

                    }

                    transaction.Commit();

                    res = true;

                }catch(Exception ex){
                    _logger.Error(ex, "Error creating OnHoldMachines table");
                    transaction.Rollback();
                }
            }

            return res;

        }

        /// <summary>
        /// Lists holds, newest ID first. Nothing filters out past release times, so a hold stays
        /// listed until RemoveMachineFromHold deletes it.
        /// </summary>
        public IList<OnHoldEntry> GetAllOnHoldMachines(){

            var onHoldMachines = new List<OnHoldEntry>();

            try {

                using(var cmd = Connection.CreateCommand()){

                    cmd.CommandText = "SELECT * FROM OnHoldMachines";
                    cmd.CommandText += " ORDER BY ID DESC";

                    using(var reader = cmd.ExecuteReader()){

                        while (reader.Read()){
                            onHoldMachines.Add(new OnHoldEntry{
                                MachineName = SqliteUtils.SqlValueToString(reader["MachineName"],""),
                                ReleaseTime = SqliteUtils.SqlValueToDateTime(reader["ReleaseTime"]),
                            });
                        }
                    }
                }

            }catch(Exception ex){
                _logger.Error("GetAllOnHoldMachines: SQL error. {0}", ex.Message);
            }

            return onHoldMachines;

        }

        /// <summary>
        /// Adds a hold row; a machine already on hold gets another row rather than an update. The
        /// result is the first entry with that name in GetAllOnHoldMachines' newest-first order,
        /// which is the row just added when the insert succeeded.
        /// </summary>
        public OnHoldEntry PutMachineOnHold(string machineName, DateTimeOffset releaseTime){
            
            _logger.Info("Putting Machine '{0}' on hold", machineName);

            using (var transaction = Connection.BeginTransaction())
            {

                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = @"INSERT INTO OnHoldMachines (MachineName, ReleaseTime)
                                            VALUES (@machineName, @releaseTime)";
                        cmd.Parameters.AddWithValue("@machineName", machineName);
                        cmd.Parameters.AddWithValue("@releaseTime", releaseTime);
                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();

                }catch(Exception ex){
                    _logger.Error(ex, "Error putting machine on hold '{0}' to database", machineName);
                    transaction.Rollback();
                }
                
            }

            return GetAllOnHoldMachines().FirstOrDefault(machine => machine.MachineName == machineName);
        }

        /// <summary>
        /// Deletes every hold row with this machine name. It returns false only on an exception, so
        /// a machine that was not on hold still gives true.
        /// </summary>
        public bool RemoveMachineFromHold(string machineName) {

            _logger.Info("Removing Machine '{0}' from hold", machineName);

            using (var transaction = Connection.BeginTransaction())
            {
                try{

                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        cmd.CommandText = "DELETE FROM OnHoldMachines WHERE MachineName = @machineName";
                        cmd.Parameters.AddWithValue("@machineName", machineName);

                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();

                }catch(Exception ex){
                    _logger.Error(ex, "Error putting machine on hold '{0}' to database", machineName);
                    transaction.Rollback();
                    return false;
                }

            }

            return true;
        }

        #endregion

        #region LicensePoolJsonDataToDB

        /// <summary>
        /// Imports pools, their machines and on-hold entries from the JSON file at file_path into
        /// the tables, then deletes the file. A missing file counts as success. Each pool is added
        /// through AddLicensePool, and its machines are attached to the pool index that call
        /// returns.
        /// </summary>
        public bool MigrateLicensePoolJsonToDB(string file_path){

            bool result = false;

            if (File.Exists(file_path)) {

                LicensePoolData poolData;

                var jsonSerializer = new JsonSerializer();
                // Dates in the file are read through Newtonsoft's JavaScriptDateTimeConverter, so
                // they must be in the new Date(...) form that converter handles.
                jsonSerializer.Converters.Add(new Newtonsoft.Json.Converters.JavaScriptDateTimeConverter());
                jsonSerializer.NullValueHandling = NullValueHandling.Include;
                jsonSerializer.Formatting = Formatting.Indented;

                try{
                    using (StreamReader sr = new StreamReader(file_path)){
                        using (JsonReader reader = new JsonTextReader(sr)){
                            poolData  = jsonSerializer.Deserialize<LicensePoolData>(reader);

                            // If the file deserialises to null or holds a null list, the
                            // NullReferenceException is turned into a false result by the catch
                            // below, and the file stays on disk. A null pool returned by
                            // AddLicensePool ends the same way at addedPool.PoolIndex.
                            foreach (var pool in poolData.Pools)
                            {
                                var addedPool = AddLicensePool(pool.Name, pool.LicenseFileName, pool.LicenseCount, pool.Notes);

                                foreach (var machine in pool.Machines)
                                {
                                    AddMachine(machine, addedPool.PoolIndex);
                                }
                            }

                            // On-hold entries are added after all pools. Each Add and Put call
                            // commits on its own, so rows written before a failure remain.
                            foreach (var onHold in poolData.OnHold)
                            {
                                PutMachineOnHold(onHold.MachineName, onHold.ReleaseTime);
                            }

                            result = true;
                        }
                    }
                }catch(NullReferenceException jsonFileEx){
                    // Only NullReferenceException is caught here; other exceptions, such as those
                    // from malformed JSON, leave this method.
                    _logger.Error(jsonFileEx, "Could not read the license pool data file. Creating a new data file.");
                }
            }else{
                _logger.Info("There is no LicensePoolData.json file to migrate.");
                result = true;
            }

            if(result){
                // File.Delete does not throw for a missing file, so the missing-file branch also
                // reaches here without error; after a successful import the file is removed.
                File.Delete(file_path);
            }

            return result;
        }


        /// <summary>
        /// Clears the ID counter request entries of earlier days, which IncrementIDCounter no longer looks at
        /// </summary>
        public void ClearExpiredIDCounterEntries()
        {
            // The counter list is read before the transaction begins. All deletions share one
            // transaction, so a counter whose IDCounter_ table is missing makes its DELETE fail
            // and rolls back the deletions of every counter.
            var counters = GetAllIDCounters();

            using (var transaction = Connection.BeginTransaction())
            {
                try
                {
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;

                        foreach (var counter in counters)
                        {
                            // Removes only request rows from days before today's local date.
                            // Today's rows stay, and they are all that IncrementIDCounter's
                            // same-day check reads, so repeated requests today still get their
                            // earlier values.
                            cmd.CommandText = "DELETE FROM " + QuoteIdentifier(GetIDCounterTableName(counter.CounterName)) + " WHERE DATE(RequestDate, 'localtime') < DATE('now', 'localtime')";
                            cmd.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error clearing expired ID counter entries");
                    transaction.Rollback();
                }
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// The connection is disposed only when called with disposing true and only if it was ever
        /// opened; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    _connection?.Dispose();
                }

                _isDisposed = true;
            }
        }

        /// <summary>
        /// The class has no finalizer, so the connection is released only when a caller calls
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
