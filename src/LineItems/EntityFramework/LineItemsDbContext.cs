/*
 * An Entity Framework Core context over a SQLite file whose path is passed to the constructor,
 * with EF's logging routed into the supplied logger factory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PriraTor.AuthorityServer.LineItems.EntityFramework
{
    /// <summary>
    /// The line items database (LineItems.db)
    /// </summary>
    public class LineItemsDbContext : DbContext
    {
        private readonly string _databasePath;
        private readonly ILoggerFactory _loggerFactory;

        public LineItemsDbContext(string database_path, ILoggerFactory logger_factory)
        {
            _databasePath = database_path;
            _loggerFactory = logger_factory;
        }

        /// <summary>
        /// EF Core calls this while setting the context up; the path is appended unchanged after
        /// Data Source= to form the connection string.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder options_builder)
        {
            options_builder.UseSqlite("Data Source=" + _databasePath)
                           .UseLoggerFactory(_loggerFactory);
        }
    }
}
