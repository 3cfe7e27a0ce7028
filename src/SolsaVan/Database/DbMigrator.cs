/*
 * Runs each database's own migrations in turn and records a new migration number in the server
 * settings only when every one succeeds.
 */
using NLog;
using PriraTor.AuthorityServer.Database;
using SolsaVan.Settings;

namespace SolsaVan.Database
{
    /// <summary>
    /// Brings the databases up to date from the migration number in the settings, then stores the newest number
    /// </summary>
    public class DbMigrator
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private const int LATEST_MIGRATION_NUMBER = 1122;
        private readonly ServerSettings _settings;

        public DbMigrator(ServerSettings settings)
        {
            _settings = settings;
        }

        public void DoMigrations()
        {
            int migration_number = _settings.MigrationNumber;
            _logger.Info("Running database migrations from migration number {0}", migration_number);

            bool res;
            using (var authority_db = new SqliteAuthorityDB(_settings))
            using (var backups_db = new SqliteBackupsDB(_settings.BackupsConnectionString))
            {
                // The audit migrator is given authority_db, so it has to run inside this using
                // block while that object is alive; &= keeps running later migrations after an
                // earlier one fails, but res stays false.
                res = authority_db.DoMigrations(migration_number);
                res &= new SqliteAuditDB(_settings.AuditConnectionString, authority_db).DoMigrations(migration_number);
                res &= backups_db.DoMigrations(migration_number);
            }

            // On success the stored number moves to 1122 and is saved; on failure it is left as it
            // was, so the next start retries from the same number.
            if (res && migration_number != LATEST_MIGRATION_NUMBER)
            {
                _settings.MigrationNumber = LATEST_MIGRATION_NUMBER;
                _settings.Save();
            }
            else if (!res)
            {
                _logger.Error("Database migrations failed");
            }
        }
    }
}
