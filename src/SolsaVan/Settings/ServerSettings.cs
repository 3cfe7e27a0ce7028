/*
 * Holds the server's configuration as typed accessors over an INI-style file, plus paths derived
 * from a process-wide data root. Construction follows a fixed order: an optional override file
 * beside the executable may move the data root, and a missing config file is copied from a bundled
 * template. The file is then loaded, and the Server and Users sections are added if absent. Most
 * properties read the Server section on each access, with a built-in default. UserSettings indexes
 * the Users section by lower-cased name.
 */
using PriraTor.AuthorityServer.Contracts.Models;
using NLog;
using System;
using System.Data;
using System.IO;
using System.Linq;

namespace SolsaVan.Settings
{
    public class ServerSettings : IniFile
    {
        private readonly static ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static, so a change made by LoadOverrideConfig moves every derived path for the whole
        /// process. The default expands the ProgramData environment variable and appends a fixed
        /// subfolder.
        /// </summary>
        public static string ServerDataPath { get; set; } = Environment.ExpandEnvironmentVariables("%PROGRAMDATA%\\Tallowood Systems\\PriraTor Authority");

        // This is the default path to the config file
        public static string OverrideConfigFilePath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, OVERRIDE_CONFIG_FILE_NAME); } }

        private const string SERVER_SECTION = "Server";
        private const string USERS_SECTION = "Users";

        public const string CONFIG_FILE_NAME = "Authority.cfg";
        private const string OVERRIDE_CONFIG_FILE_NAME = "override.ini";
        private const string CERTIFICATE_FOLDER_NAME = "Certificate";
        private const string BACKUP_FOLDER_NAME = "Backups";
        private const string BACKUP_RESTORATION_FOLDER_NAME = "BackupRestorations";

        public ServerSettings()
        {
            // This must come first because ConfigFilePath is built from ServerDataPath. The
            // template copy must then precede Load, so that a first run reads the template's
            // values.
            LoadOverrideConfig();

            CopyConfigFromTemplate();
            Load(ConfigFilePath);

            // Guarantees both sections exist in the loaded settings even when the file was
            // missing, could not be copied, or lacked them.
            if (null == GetSection(SERVER_SECTION))
            {
                AddSection(SERVER_SECTION);
            }

            if (null == GetSection(USERS_SECTION))
            {
                AddSection(USERS_SECTION);
            }
        }

        /// <summary>
        /// Creates any missing data folders and returns a status code. It returns 0 when all
        /// folders are present, 3 when a folder was created but still does not exist afterwards,
        /// and 1 when any creation throws. The pool and config profile folders are only created
        /// when licensing or config profiles are enabled.
        /// </summary>
        public int CreateServerDirectories()
        {
            int ret;

            bool dirs_ok = true;

            // Will throw exceptions when it fails, eg. IOException, UnauthorizedAccessException
            try
            {
                if (!Directory.Exists(ServerDataPath))
                {
                    Directory.CreateDirectory(ServerDataPath);
                    _logger.Info("Created missing server data folder '{0}'", ServerDataPath);
                    // dirs_ok is recomputed only for folders that had to be created, and once
                    // false it stays false through the remaining checks.
                    dirs_ok = dirs_ok && Directory.Exists(ServerDataPath);
                }
                if (!Directory.Exists(FileUploadPath))
                {
                    Directory.CreateDirectory(FileUploadPath);
                    _logger.Info("Created missing file upload folder '{0}'", FileUploadPath);
                    dirs_ok = dirs_ok && Directory.Exists(FileUploadPath);
                }
                // The existence test runs first, so UseLicensing is read only when the folder is
                // missing. With licensing off, a missing folder is left alone.
                if (!Directory.Exists(PoolDataPath) && UseLicensing)
                {
                    Directory.CreateDirectory(PoolDataPath);
                    _logger.Info("Created missing pool data folder '{0}'", PoolDataPath);
                    dirs_ok = dirs_ok && Directory.Exists(PoolDataPath);
                }
                if (!Directory.Exists(ConfigProfileRoot) && UseConfigProfiles)
                {
                    Directory.CreateDirectory(ConfigProfileRoot);
                    _logger.Info("Created missing config profile root '{0}'", ConfigProfileRoot);
                    dirs_ok = dirs_ok && Directory.Exists(ConfigProfileRoot);
                }
                if (!Directory.Exists(CertificateFolderPath))
                {
                    Directory.CreateDirectory(CertificateFolderPath);
                    _logger.Info("Created missing file upload folder '{0}'", CertificateFolderPath);
                    dirs_ok = dirs_ok && Directory.Exists(CertificateFolderPath);
                }
                if (!Directory.Exists(BackupFolderPath))
                {
                    Directory.CreateDirectory(BackupFolderPath);
                    _logger.Info("Created missing file upload folder '{0}'", BackupFolderPath);
                    dirs_ok = dirs_ok && Directory.Exists(BackupFolderPath);
                }
                if (dirs_ok)
                {
                    _logger.Info("Server data directories are all OK.");
                    ret = 0;
                }
                else
                {
                    _logger.Error("Could not create required data folders. The server will now halt.");
                    ret = 3;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a permissions failure, abandons the remaining folders and
                // yields code 1.
                _logger.Error(ex, "Error creating the required data folders. The server will now halt.");
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// Copies changed logging values from the model and saves only if at least one differs. It
        /// returns Save's result, true when nothing changed, or false for a null model. Null
        /// strings mean "leave unchanged", but the numeric and boolean fields are always compared.
        /// The model must therefore carry their current values, or those values are overwritten.
        /// </summary>
        internal bool UpdateLoggingSettings(LoggingSettings logging_settings)
        {
            bool save = false;
            if (null == logging_settings)
            {
                _logger.Error("UpdateLoggingSettings: null input received");
                return false;
            }

            if (logging_settings.FileLogLevel != null && logging_settings.FileLogLevel != FileLogLevel)
            {
                FileLogLevel = logging_settings.FileLogLevel;
                save = true;
            }

            if (logging_settings.LogFolderPath != null && logging_settings.LogFolderPath != LogFolderPath)
            {
                LogFolderPath = logging_settings.LogFolderPath;
                save = true;
            }

            if (logging_settings.ArchiveOldFileOnStartup != ArchiveOldFileOnStartup)
            {
                ArchiveOldFileOnStartup = logging_settings.ArchiveOldFileOnStartup;
                save = true;
            }

            if (logging_settings.AuditDatabaseArchiveMonths != AuditDatabaseArchiveMonths)
            {
                AuditDatabaseArchiveMonths = logging_settings.AuditDatabaseArchiveMonths;
                save = true;
            }

            if (logging_settings.MaxArchiveFiles != MaxArchiveFiles)
            {
                MaxArchiveFiles = logging_settings.MaxArchiveFiles;
                save = true;
            }

            if (logging_settings.ArchiveEvery != ArchiveEvery)
            {
                ArchiveEvery = logging_settings.ArchiveEvery;
                save = true;
            }

            if (logging_settings.ArchiveAboveSize != ArchiveAboveSize)
            {
                ArchiveAboveSize = logging_settings.ArchiveAboveSize;
                save = true;
            }

            if (save)
            {
                return Save();
            }
            return true;
        }

        /// <summary>
        /// Applies the same change-then-save pattern to the mail settings. A port outside 1–65535
        /// is silently ignored rather than rejected. Every other field is skipped only when null,
        /// so an empty string clears the stored value. For instance, clearing SmtpUsername makes
        /// EmailMessage send without credentials or SSL.
        /// </summary>
        internal bool UpdateServerSettings(ServerSettingsModel server_settings)
        {
            bool save = false;
            if (null == server_settings)
            {
                _logger.Error("UpdateServerSettings: null input received");
                return false;
            }

            if (server_settings.SmtpServer != null && server_settings.SmtpServer != SmtpServer)
            {
                SmtpServer = server_settings.SmtpServer;
                save = true;
            }
            if (server_settings.SmtpPort > 0 && server_settings.SmtpPort <= 65535 && server_settings.SmtpPort != SmtpPort)
            {
                SmtpPort = server_settings.SmtpPort;
                save = true;
            }
            if (server_settings.SmtpUsername != null && server_settings.SmtpUsername != SmtpUsername)
            {
                SmtpUsername = server_settings.SmtpUsername;
                save = true;
            }
            if (server_settings.SmtpPassword != null && server_settings.SmtpPassword != SmtpPassword)
            {
                SmtpPassword = server_settings.SmtpPassword;
                save = true;
            }
            if (server_settings.SmtpFromName != null && server_settings.SmtpFromName != SmtpFromName)
            {
                SmtpFromName = server_settings.SmtpFromName;
                save = true;
            }
            if (server_settings.SmtpFromAddress != null && server_settings.SmtpFromAddress != SmtpFromAddress)
            {
                SmtpFromAddress = server_settings.SmtpFromAddress;
                save = true;
            }
            if (server_settings.AlertDefaultEmail != null && server_settings.AlertDefaultEmail != AlertDefaultEmail)
            {
                AlertDefaultEmail = server_settings.AlertDefaultEmail;
                save = true;
            }
            if (save)
            {
                return Save();
            }
            return true;
        }

        /// <summary>
        /// Loads the server data path from the override config file, if there is one.
        /// </summary>
        private void LoadOverrideConfig()
        {
            if (File.Exists(OverrideConfigFilePath))
            {
                _logger.Debug("Loading override config file from: '{0}'", OverrideConfigFilePath);
                IniFile override_settings = new IniFile();
                if (override_settings.Load(OverrideConfigFilePath) == true)
                {
                    // Only the ServerDataPath key of the Server section is read. The is-pattern
                    // excludes null and the comparison excludes empty, so either case keeps the
                    // default path; a failed load of the override file is ignored the same way.
                    if (override_settings.GetValue(SERVER_SECTION, "ServerDataPath", "") is string path && path != "")
                    {
                        ServerDataPath = path;
                    }
                }
            }
        }

        private void CopyConfigFromTemplate()
        {
            // copy config file from the template if not found
            if (false == File.Exists(ConfigFilePath))
            {
                _logger.Warn("Config file not found at '{0}', creating from config template", ConfigFilePath);

                // The bundled template lives in a Resources folder beside the executable. Every
                // failure below is logged and swallowed, so construction continues and Load is
                // still called on the config path.
                string templatesource = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                                     "Resources", CONFIG_FILE_NAME);
                if (File.Exists(templatesource))
                {
                    try
                    {
                        // The data folder is created first because File.Copy needs the destination
                        // directory to exist, which it may not on a first run.
                        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                        File.Copy(templatesource, ConfigFilePath);

                        // let's check that it worked properly
                        if (false == File.Exists(ConfigFilePath))
                        {
                            _logger.Error("Copying the config template failed");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error copying config template file");
                    }
                }
                else
                {
                    _logger.Error("There is no settings template at '{0}'", templatesource);
                }
            }
        }

        /// <summary>
        /// These static paths depend only on ServerDataPath. CertificateFolder, by contrast, gives
        /// the bare folder name rather than a full path.
        /// </summary>
        public static string CertificateFolderPath => System.IO.Path.Combine(ServerDataPath, CERTIFICATE_FOLDER_NAME);
        public string CertificateFolder => CERTIFICATE_FOLDER_NAME;

        public static string BackupFolderPath => System.IO.Path.Combine(ServerDataPath, BACKUP_FOLDER_NAME);

        public static string BackupRestorationFolderPath => System.IO.Path.Combine(ServerDataPath, BACKUP_RESTORATION_FOLDER_NAME);

        public string ConfigFilePath => System.IO.Path.Combine(ServerDataPath, CONFIG_FILE_NAME);

        public string PoolDataFolder => GetValue(SERVER_SECTION, "PoolDataFolder", "LicensePools");
        /// <summary>
        /// Path.Combine returns its second argument unchanged when that argument is absolute. Path
        /// settings such as PoolDataFolder or the database file names may therefore be relative to
        /// ServerDataPath or absolute.
        /// </summary>
        public string PoolDataPath => System.IO.Path.Combine(ServerDataPath, PoolDataFolder);

        public string PoolDataFile => GetValue(SERVER_SECTION, "PoolDataFile", "LicensePoolData.json");
        public string PoolDataFilePath => System.IO.Path.Combine(PoolDataPath, PoolDataFile);

        /// <summary>
        /// Built from the parent of ServerDataPath plus fixed subfolders and a fixed file name, so
        /// the file sits beside the data folder rather than inside it.
        /// </summary>
        public string v1LicenseFilePath => System.IO.Path.Combine(Directory.GetParent(ServerDataPath).ToString(), "PriraTor", "Authority", "PriraTor.lic");

        /// <summary>
        /// FileUploadPath is configurable, with a default under ServerDataPath. FileUploadFolder
        /// takes just its last segment, for example Uploads for the default.
        /// </summary>
        public string FileUploadPath => GetValue(SERVER_SECTION, "FileUploadPath", Path.Combine(ServerDataPath, "Uploads"));
        public string FileUploadFolder => new DirectoryInfo(FileUploadPath).Name;

        public int MigrationNumber
        {
            get { return GetIntegerValue(SERVER_SECTION, "MigrationNumber", 0); }
            set { SetIntegerValue(SERVER_SECTION, "MigrationNumber", value); }
        }

        /// <summary>
        /// The three feature switches default to true when the key is missing. UseLicensing and
        /// UseConfigProfiles also decide whether CreateServerDirectories makes the pool and profile
        /// folders.
        /// </summary>
        public bool UseLicensing
        {
            get { return GetBooleanValue(SERVER_SECTION, "UseLicensing", true); }
            set { SetBooleanValue(SERVER_SECTION, "UseLicensing", value); }
        }

        public bool UseConfigProfiles
        {
            get { return GetBooleanValue(SERVER_SECTION, "UseConfigProfiles", true); }
            set { SetBooleanValue(SERVER_SECTION, "UseConfigProfiles", value); }
        }

        public bool UseThroughputQuota
        {
            get { return GetBooleanValue(SERVER_SECTION, "UseThroughputQuota", true); }
            set { SetBooleanValue(SERVER_SECTION, "UseThroughputQuota", value); }
        }

        public string ConfigProfileRoot
        {
            get { return GetValue(SERVER_SECTION, "ConfigProfileRoot", Path.Combine(ServerDataPath, "Config Profiles")); }
            set { SetValue(SERVER_SECTION, "ConfigProfileRoot", value); }
        }

        /// <summary>
        /// This is the last segment of ConfigProfileRoot, for example Config Profiles for the
        /// default root.
        /// </summary>
        public string ConfigProfileFolder => new DirectoryInfo(ConfigProfileRoot).Name;

        /// <summary>
        /// Read-only. Values below 30 seconds are logged as errors and replaced by 30, so a stored
        /// 10 gives 30 while 45 is returned as is. The check runs on every read, so a bad value is
        /// logged each time it is read.
        /// </summary>
        public int ConfigProfileRefreshInterval
        {
            get
            {
                int default_period = 30;
                int value = GetIntegerValue(SERVER_SECTION, "ConfigProfileRefreshInterval", default_period);
                if (value >= default_period)
                {
                    return value;
                }
                _logger.Error("Settings value for ConfigProfileRefreshInterval is invalid (must be >= 30 seconds): {0}", value);
                return default_period;
            }
        }

        public string SmtpServer
        {
            get { return GetValue(SERVER_SECTION, "SmtpServer", ""); }
            set { SetValue(SERVER_SECTION, "SmtpServer", value); }
        }

        public int SmtpPort
        {
            get { return GetIntegerValue(SERVER_SECTION, "SmtpPort", 25); }
            set { SetIntegerValue(SERVER_SECTION, "SmtpPort", value); }
        }

        public string SmtpUsername
        {
            get { return GetValue(SERVER_SECTION, "SmtpUsername", ""); }
            set { SetValue(SERVER_SECTION, "SmtpUsername", value); }
        }

        /// <summary>
        /// Read and written through the base class's encrypted accessors rather than plain GetValue
        /// and SetValue, as SslCertificatePassword is too.
        /// </summary>
        public string SmtpPassword
        {
            get { return GetEncryptedValue(SERVER_SECTION, "SmtpPassword", ""); }
            set { SetEncryptedValue(SERVER_SECTION, "SmtpPassword", value); }
        }

        public string SmtpFromName
        {
            // Unlike the other mail settings, this one has a non-empty default. EmailMessage
            // applies the same fallback name when the stored value is empty.
            get { return GetValue(SERVER_SECTION, "SmtpFromName", "PriraTor Authority Server"); }
            set { SetValue(SERVER_SECTION, "SmtpFromName", value); }
        }

        public string SmtpFromAddress
        {
            get { return GetValue(SERVER_SECTION, "SmtpFromAddress", ""); }
            set { SetValue(SERVER_SECTION, "SmtpFromAddress", value); }
        }

        public string AlertDefaultEmail
        {
            get { return GetValue(SERVER_SECTION, "AlertDefaultEmail", ""); }
            set { SetValue(SERVER_SECTION, "AlertDefaultEmail", value); }
        }

        public string TenantId
        {
            get { return GetValue(SERVER_SECTION, "TenantId", ""); }
        }

        /// <summary>
        /// Splits on semicolons and drops empty pieces, so a;;b; yields two entries and an empty
        /// setting yields none. EmailSettingsLookValid treats no entries as no recipients. Entries
        /// are not trimmed.
        /// </summary>
        public string[] AlertDefaultEmailSplit => AlertDefaultEmail.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Values outside 0–23 are logged and replaced by 8, so 24 returns 8 while 0 is kept.
        /// </summary>
        public int ThroughputMonthlyReportHour
        {
            get
            {
                int default_hour = 8;
                int value = GetIntegerValue(SERVER_SECTION, "ThroughputMonthlyReportHour", default_hour);
                if (value >= 0 && value <= 23)
                {
                    return value;
                }
                else
                {
                    _logger.Error("Setting value for ThroughputMonthlyReportHour is invalid (must be 0-23): {0}", value);
                    return default_hour;
                }
            }
        }

        public string LogFolderPath
        {
            // Stored under the key LogPath rather than LogFolderPath. The default is a Logs folder
            // under ServerDataPath.
            get { return GetValue(SERVER_SECTION, "LogPath", Path.Combine(ServerDataPath, "Logs")); }
            set { SetValue(SERVER_SECTION, "LogPath", value); }
        }
        public string LogFileName => GetValue(SERVER_SECTION, "LogFileName", "SolsaVan.log");
        public string ArchivedLogFileName => GetValue(SERVER_SECTION, "ArchivedLogFileName", "SolsaVan ({##}).log");
        public string LogFilePath => System.IO.Path.Combine(LogFolderPath, LogFileName);
        public bool RotateLogFiles => GetBooleanValue(SERVER_SECTION, "RotateLogFiles", true);

        public string EventLogLevel
        {
            get { return GetValue(SERVER_SECTION, "EventLogLevel", "Error"); }
            set { SetValue(SERVER_SECTION, "EventLogLevel", value); }
        }

        /// <summary>
        /// These layouts use NLog layout renderer syntax, so level, timestamp, message and
        /// exception text are expanded as each entry is written.
        /// </summary>
        public string EventLogLayout => GetValue(SERVER_SECTION, "EventLogLayout", "${level:uppercase=true}: ${longdate}, ${message} ${exception:format=tostring}");

        public string ConsoleLogLevel => GetValue(SERVER_SECTION, "ConsoleLogLevel", "Info");
        public string ConsoleLogLayout => GetValue(SERVER_SECTION, "ConsoleLogLayout", "${level:uppercase=true}: ${longdate}, ${message} ${exception:format=tostring}");

        public string FileLogLevel
        {
            get { return GetValue(SERVER_SECTION, "FileLogLevel", "Info"); }
            set { SetValue(SERVER_SECTION, "FileLogLevel", value); }
        }

        /// <summary>
        /// Recomputed on every read by scanning the log folder.
        /// </summary>
        public long LoggingDirectorySizeBytes => CalculateDirectorySize(LogFolderPath);

        public bool ArchiveOldFileOnStartup
        {
            get { return GetBooleanValue(SERVER_SECTION, "ArchiveOldFileOnStartup", true); }
            set { SetBooleanValue(SERVER_SECTION, "ArchiveOldFileOnStartup", value); }
        }

        public int AuditDatabaseArchiveMonths
        {
            get { return GetIntegerValue(SERVER_SECTION, "AuditDatabaseArchiveMonths", 3); }
            set { SetIntegerValue(SERVER_SECTION, "AuditDatabaseArchiveMonths", value); }
        }

        public int MaxArchiveFiles
        {
            get { return GetIntegerValue(SERVER_SECTION, "MaxArchiveFiles", 10); }
            set { SetIntegerValue(SERVER_SECTION, "MaxArchiveFiles", value); }
        }

        public int ArchiveEvery
        {
            get { return GetIntegerValue(SERVER_SECTION, "ArchiveEvery", 3); }
            set { SetIntegerValue(SERVER_SECTION, "ArchiveEvery", value); }
        }

        public int ArchiveAboveSize
        {
            // The default is 100 MiB, that is 104,857,600 bytes. Because it is stored as an int,
            // sizes must stay below about 2 GiB.
            get { return GetIntegerValue(SERVER_SECTION, "ArchiveAboveSize", 100 * 1024 * 1024); }
            set { SetIntegerValue(SERVER_SECTION, "ArchiveAboveSize", value); }
        }

        public string FileLogLayout => GetValue(SERVER_SECTION, "FileLogLayout", "${level:uppercase=true}: ${longdate}, ${message} ${exception:format=tostring}");

        public int LicenseServerPort => GetIntegerValue(SERVER_SECTION, "LicenseServerPort", 32356);

        public int WebServerPort => GetIntegerValue(SERVER_SECTION, "WebServerPort", 32380);

        public string WebServerHostname => GetValue(SERVER_SECTION, "WebServerHostname", "*");

        public string WebServerScheme => WebServerUseHttps == true ? "https" : "http";

        /// <summary>
        /// HTTPS is switched on solely by a non-empty SslCertificateName. WebServerScheme follows
        /// it, so setting a certificate name changes the scheme with no other setting.
        /// </summary>
        public bool WebServerUseHttps => String.IsNullOrEmpty(SslCertificateName) == false;

        public string SslCertificateName
        {
            get { return GetValue(SERVER_SECTION, "SslCertificateName", ""); }
            set { SetValue(SERVER_SECTION, "SslCertificateName", value); }
        }

        public string SslCertificatePassword
        {
            get { return GetEncryptedValue(SERVER_SECTION, "SslCertificatePassword", ""); }
            set { SetEncryptedValue(SERVER_SECTION, "SslCertificatePassword", value); }
        }

        /// <summary>
        /// The default is 600 minutes, that is 10 hours.
        /// </summary>
        public int LoginTokenExpiryMinutes => GetIntegerValue(SERVER_SECTION, "LoginTokenExpiryMinutes", 10 * 60);

        /// <summary>
        /// Math.Max enforces a floor of 30 seconds, so a stored 5 becomes 30 while the default 3600
        /// passes through. There is no upper bound.
        /// </summary>
        public int TimerPeriodSeconds => Math.Max(GetIntegerValue(SERVER_SECTION, "TimerPeriodSeconds", 3600), 30); // 1 hour = 3600 seconds

        /// <summary>
        /// Math.Max enforces a floor of 10 seconds, so a stored 0 becomes 10.
        /// </summary>
        public int TimerInitialPeriodSeconds => Math.Max(GetIntegerValue(SERVER_SECTION, "TimerInitialPeriodSeconds", 20), 10); // 20 seconds

        public string DatabaseFilename => GetValue(SERVER_SECTION, "DatabaseFilename", "Authority.db");
        public string TablesDatabaseFilename => GetValue(SERVER_SECTION, "TablesDatabaseFilename", "Tables.db");
        public string BackupsDatabaseFilename => GetValue(SERVER_SECTION, "BackupsDatabaseFilename", "Backups.db");
        public string AuditDatabaseFilename => GetValue(SERVER_SECTION, "AuditDatabaseFilename", "Audit.db");
        public string LineItemsDatabaseFilename => GetValue(SERVER_SECTION, "LineItemsDatabaseFilename", "LineItems.db");

        public string LineItemsDatabasePath => System.IO.Path.Combine(ServerDataPath, LineItemsDatabaseFilename);
        public string DatabasePath => System.IO.Path.Combine(ServerDataPath, DatabaseFilename);
        public string TablesDatabasePath => System.IO.Path.Combine(ServerDataPath, TablesDatabaseFilename);
        public string BackupsDatabasePath => System.IO.Path.Combine(ServerDataPath, BackupsDatabaseFilename);
        public string AuditDatabasePath => System.IO.Path.Combine(ServerDataPath, AuditDatabaseFilename);

        /// <summary>
        /// An explicit connection string setting takes precedence. Otherwise one is built as Data
        /// Source= plus the database path and a trailing semicolon, for example Authority.db under
        /// ServerDataPath. Once a connection string is configured, changing the matching filename
        /// setting no longer affects it.
        /// </summary>
        public string DatabaseConnectionString => GetValue(SERVER_SECTION, "DatabaseConnectionString", "Data Source=" + DatabasePath + ";");
        public string TablesConnectionString => GetValue(SERVER_SECTION, "TablesConnectionString", "Data Source=" + TablesDatabasePath + ";");
        public string BackupsConnectionString => GetValue(SERVER_SECTION, "BackupsConnectionString", "Data Source=" + BackupsDatabasePath + ";");
        public string AuditConnectionString => GetValue(SERVER_SECTION, "AuditConnectionString", "Data Source=" + AuditDatabasePath + ";");

        /// <summary>
        /// Run some checks on the email settings to make sure they look OK. Basic, so watch out.
        /// </summary>
        public bool EmailSettingsLookValid()
        {
            // All four checks run even after one fails, so every problem is logged in a single
            // call. Credentials and address formats are not checked here; EmailMessage validates
            // recipient addresses separately.
            bool ok = true;
            if (SmtpFromAddress == "")
            {
                _logger.Warn("Can't send email alert because no valid sender address has been set");
                ok = false;
            }
            if (AlertDefaultEmailSplit.Length == 0)
            {
                _logger.Warn("Can't send email alert because no destination addresses have been set");
                ok = false;
            }
            if (SmtpServer == "")
            {
                _logger.Warn("Can't send email alert because no mail server has been set");
                ok = false;
            }
            if (SmtpPort < 1 || SmtpPort > 65535)
            {
                _logger.Warn("Can't send email alert because no the mail server port is invalid: {0}", SmtpPort);
                ok = false;
            }
            return ok;
        }

        public void LogSettings()
        {
            // Writes only at Debug level, so nothing appears unless the logger is configured for
            // Debug. Passwords are not included.
            _logger.Debug("DefaultConfigFilePath: {0}", ConfigFilePath);
            _logger.Debug("ServerDataPath: {0}", ServerDataPath);
            _logger.Debug("PoolDataPath: {0}", PoolDataPath);
            _logger.Debug("PoolDataFile: {0}", PoolDataFile);
            _logger.Debug("ConfigProfileRoot: {0}", ConfigProfileRoot);
            _logger.Debug("DatabasePath: {0}", DatabasePath);
            _logger.Debug("LogFilePath: {0}", LogFilePath);
            _logger.Debug("LicenseServerPort: {0}", LicenseServerPort);
            _logger.Debug("WebServerScheme: {0}", WebServerScheme);
            _logger.Debug("WebServerPort: {0}", WebServerPort);
            _logger.Debug("WebServerHostname: {0}", WebServerHostname);
        }
        public UserSettings Users { get; private set; }

        /// <summary>
        /// Rebuilds the Users view after every load from the current Users section. GetSection can
        /// return null when the file has no such section, and UserSettings.Load then stays empty.
        /// User entries are read only when the base load succeeded.
        /// </summary>
        public override bool Load(string filePath)
        {
            bool ret = base.Load(filePath);
            Users = new UserSettings(this, GetSection(USERS_SECTION));
            if (ret)
            {
                Users.Load();
            }
            return ret;
        }

        /// <summary>
        /// Sums the Length of the files directly in the folder without recursing into subfolders.
        /// An empty folder gives 0, and a missing folder makes GetFiles throw.
        /// </summary>
        public static long CalculateDirectorySize(string directory_path)
        {
            DirectoryInfo di = new DirectoryInfo(directory_path);
            long file_size = 0;
            foreach (FileInfo fi in di.GetFiles())
            {
                file_size += fi.Length;
            }
            return file_size;
        }
    }

    /// <summary>
    /// Case-insensitive view of the Users section that maps each setting key to a User whose
    /// Password is the raw line value.
    /// </summary>
    public class UserSettings
    {
        private readonly static ILogger _logger = LogManager.GetCurrentClassLogger();

        private ServerSettings _settings;
        private IniLine _userSection;

        public UserSettings(ServerSettings settings, IniLine section)
        {
            _settings = settings;
            _userSection = section;
        }

        public class User
        {
            public string Username { get; set; }
            public string Password { get; set; }
        }

        /// <summary>
        /// Keys are the lower-cased invariant form of each name, while User.Username keeps the
        /// original casing.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, User> _users = new System.Collections.Generic.Dictionary<string, User>();

        public void Load()
        {
            // The dictionary is replaced on each Load, so entries removed from the file disappear.
            // A null section, or one with no lines, leaves it empty.
            _users = new System.Collections.Generic.Dictionary<string, User>();
            if (_userSection?.Lines?.Count > 0)
            {
                foreach (IniLine line in _userSection?.Lines)
                {
                    try
                    {
                        if (line.Type == LineType.Setting)
                        {
                            _users.Add(line.Key.ToLowerInvariant(), new User() { Username = line.Key, Password = line.Value });
                        }
                    }
                    catch (ArgumentException ex)
                    {
                        // Dictionary.Add throws ArgumentException on a duplicate key, so a name
                        // repeated in any casing lands here and the later line wins. For example,
                        // Admin followed by admin leaves one entry with Username admin. Any other
                        // ArgumentException is only logged.
                        if (_users.ContainsKey(line.Key.ToLowerInvariant()))
                        {
                            _logger.Warn("UserSettings.Load: found duplicate setting '{0}', using last found value", line.Key.ToLowerInvariant());
                            _users[line.Key.ToLowerInvariant()] = new User() { Username = line.Key, Password = line.Value };
                        }
                        else
                        {
                            _logger.Error(ex);
                        }
                    }
                }
            }
        }

        public System.Collections.Generic.IReadOnlyCollection<string> GetUserNames()
        {
            // Sorted by Username with a current-culture, case-insensitive comparison and copied
            // into a new list. Callers therefore hold a snapshot that a later Load does not
            // change.
            return _users.Values.OrderBy(user => user.Username, System.StringComparer.CurrentCultureIgnoreCase).Select(user => user.Username).ToList();
        }

        public User FindUser(string name)
        {
            // Returns null for unknown names. The argument is lower-cased the same way Load
            // lower-cased the keys, so any casing matches.
            if (false == IsUser(name))
            {
                return null;
            }
            return _users[name.ToLowerInvariant()];
        }

        public bool IsUser(string name)
        {
            return _users.ContainsKey(name.ToLowerInvariant());
        }
    }
}
