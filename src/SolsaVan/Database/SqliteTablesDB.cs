namespace SolsaVan.Database
{
    /// <summary>
    /// The user tables database (Tables.db); only its registration uses it in this server
    /// </summary>
    public class SqliteTablesDB
    {
        private readonly string _connectionString;

        public SqliteTablesDB(string connection_string)
        {
            _connectionString = connection_string;
        }
    }
}
