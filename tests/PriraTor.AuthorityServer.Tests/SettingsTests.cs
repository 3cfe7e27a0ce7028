/*
 * Two unit tests that need no running server: IniFile round-trips plain, integer, boolean and
 * encrypted values through a file, and SqlCreateTableBuilder parses a CREATE TABLE statement,
 * regenerates it exactly, drops a column and emits the create and copy statements used to rebuild
 * a table. The second test also runs that rebuild on an in-memory SQLite database to show that
 * rows and column defaults survive it.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using SolsaVan.Database;
using SolsaVan.Settings;
using Xunit;

namespace PriraTor.AuthorityServer.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void IniFileSavesAndLoadsTypedAndEncryptedValues()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cfg");
            // The leading comment line and the quoted value check that Save keeps comments and
            // that Load strips the quotes.
            File.WriteAllText(path, "# settings\n[Server]\nName = 'old'\n");
            try
            {
                var ini = new IniFile();
                Assert.True(ini.Load(path));
                // The lookup succeeds with "server" and "NAME", so section and key names match
                // regardless of case.
                Assert.Equal("old", ini.GetValue("server", "NAME"));
                ini.SetValue("Server", "Name", "new");
                ini.SetIntegerValue("Server", "Port", 44380);
                ini.SetBooleanValue("Mail", "Secure", true);
                ini.SetEncryptedValue("Mail", "Password", "p@ss word");
                Assert.True(ini.Save());

                string text = File.ReadAllText(path);
                Assert.StartsWith("# settings", text);
                // The encrypted password must not appear in plain text anywhere in the saved file.
                Assert.DoesNotContain("p@ss", text);

                var loaded = new IniFile();
                loaded.Load(path);
                Assert.Equal("new", loaded.GetValue("Server", "Name"));
                Assert.Equal(44380, loaded.GetIntegerValue("Server", "Port"));
                Assert.True(loaded.GetBooleanValue("Mail", "Secure"));
                Assert.Equal("p@ss word", loaded.GetEncryptedValue("Mail", "Password"));
                // A key that is absent returns the supplied default, here 7.
                Assert.Equal(7, loaded.GetIntegerValue("Mail", "Missing", 7));
            }
            finally
            {
                File.Delete(path);
                // Save can leave a .bak copy next to the file, so that is removed as well;
                // File.Delete does not throw when a file is missing.
                File.Delete(path + ".bak");
            }
        }

        [Fact]
        public void SqlCreateTableBuilderRegeneratesParsedStatementAndRejectsBadColumns()
        {
            // The double space before PRIMARY KEY and the space before ")" are deliberate:
            // regeneration must reproduce the parsed text character for character.
            string statement = "CREATE TABLE [People] ([$$ID] INTEGER  PRIMARY KEY, [Name] TEXT NOT NULL UNIQUE, [Born] DATETIME )";
            var builder = new SqlCreateTableBuilder(statement);
            Assert.Equal(statement, builder.GenerateCreateStatement());

            Assert.True(builder.DeleteColumn("Born"));
            Assert.Equal("CREATE TABLE [Temp] ([$$ID] INTEGER  PRIMARY KEY, [Name] TEXT NOT NULL UNIQUE )", builder.GenerateCreateStatement("Temp"));
            // The copy goes from the named table (Temp) back into People, listing only the columns
            // left after Born was deleted.
            Assert.Equal("INSERT INTO [People] ([$$ID], [Name]) SELECT [$$ID], [Name] FROM [Temp]", builder.GenerateCopyTableStatement("Temp"));

            // The hyphen makes the constructor throw a plain Exception with this exact message.
            var error = Assert.Throws<Exception>(() => new SqlCreateTableBuilder("CREATE TABLE [T] ([Na-me] TEXT)"));
            Assert.Equal("Column name has invalid characters", error.Message);

            // Rebuilt on SQLite without a column: the rows are copied from a table whose name has a space, and the defaults stay
            string orders = "CREATE TABLE [Order Lines] ([$$ID] INTEGER PRIMARY KEY, [Customer] TEXT NOT NULL, [Total] DECIMAL NOT NULL DEFAULT 0, [Note] TEXT, [Placed] DATETIME DEFAULT CURRENT_TIMESTAMP)";
            var rebuild = new SqlCreateTableBuilder(orders);
            Assert.True(rebuild.DeleteColumn("Note"));
            using (var connection = new SqliteConnection("Data Source=:memory:"))
            {
                connection.Open();
                var cmd = connection.CreateCommand();
                // In order: create the table, insert a row, create Orders_new without Note, copy
                // rows from [Order Lines] (the null source falls back to the parsed name), drop
                // the old table, rename the new one, then insert a row that relies on the
                // defaults.
                foreach (string sql in new[] { orders, "INSERT INTO [Order Lines] (Customer, Total, Note) VALUES ('old', 5, 'n')", rebuild.GenerateCreateStatement("Orders_new"),
                                               rebuild.GenerateCopyTableStatement(null, "Orders_new"), "DROP TABLE [Order Lines]", "ALTER TABLE Orders_new RENAME TO [Order Lines]",
                                               "INSERT INTO [Order Lines] (Customer) VALUES ('new')" })
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
                cmd.CommandText = "SELECT GROUP_CONCAT(Customer || ':' || Total || ':' || (Placed IS NOT NULL)) FROM [Order Lines]";
                // The old row keeps Total 5 and a Placed value; the new row gets Total 0 from
                // DEFAULT 0 and Placed from CURRENT_TIMESTAMP, so both end in ":1".
                Assert.Equal("old:5:1,new:0:1", cmd.ExecuteScalar());
            }
        }
    }
}
