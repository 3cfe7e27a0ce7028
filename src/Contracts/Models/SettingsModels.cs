/*
 * Plain settings shapes for file logging and archiving, and for outgoing SMTP mail with a default
 * alert address. Values are unvalidated; LoggingSettings keeps FileLogLevel as a string and the
 * archive figures as ints.
 */
namespace PriraTor.AuthorityServer.Contracts.Models
{
    public class LoggingSettings
    {
        public string FileLogLevel { get; set; }
        public string LogFolderPath { get; set; }
        public bool ArchiveOldFileOnStartup { get; set; }
        public int AuditDatabaseArchiveMonths { get; set; }
        public int MaxArchiveFiles { get; set; }
        public int ArchiveEvery { get; set; }
        public int ArchiveAboveSize { get; set; }
    }

    public class ServerSettingsModel
    {
        public string SmtpServer { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }
        public string SmtpFromName { get; set; }
        public string SmtpFromAddress { get; set; }
        public string AlertDefaultEmail { get; set; }
    }
}
