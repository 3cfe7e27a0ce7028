using System;
using System.IO;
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
            File.WriteAllText(path, "# settings\n[Server]\nName = 'old'\n");
            try
            {
                var ini = new IniFile();
                Assert.True(ini.Load(path));
                Assert.Equal("old", ini.GetValue("server", "NAME"));
                ini.SetValue("Server", "Name", "new");
                ini.SetIntegerValue("Server", "Port", 44380);
                ini.SetBooleanValue("Mail", "Secure", true);
                ini.SetEncryptedValue("Mail", "Password", "p@ss word");
                Assert.True(ini.Save());

                string text = File.ReadAllText(path);
                Assert.StartsWith("# settings", text);
                Assert.DoesNotContain("p@ss", text);

                var loaded = new IniFile();
                loaded.Load(path);
                Assert.Equal("new", loaded.GetValue("Server", "Name"));
                Assert.Equal(44380, loaded.GetIntegerValue("Server", "Port"));
                Assert.True(loaded.GetBooleanValue("Mail", "Secure"));
                Assert.Equal("p@ss word", loaded.GetEncryptedValue("Mail", "Password"));
                Assert.Equal(7, loaded.GetIntegerValue("Mail", "Missing", 7));
            }
            finally
            {
                File.Delete(path);
                File.Delete(path + ".bak");
            }
        }

        [Fact]
        public void SqlCreateTableBuilderRegeneratesParsedStatementAndRejectsBadColumns()
        {
            string statement = "CREATE TABLE [People] ([$$ID] INTEGER  PRIMARY KEY, [Name] TEXT NOT NULL UNIQUE, [Born] DATETIME )";
            var builder = new SqlCreateTableBuilder(statement);
            Assert.Equal(statement, builder.GenerateCreateStatement());

            Assert.True(builder.DeleteColumn("Born"));
            Assert.Equal("CREATE TABLE [Temp] ([$$ID] INTEGER  PRIMARY KEY, [Name] TEXT NOT NULL UNIQUE )", builder.GenerateCreateStatement("Temp"));
            Assert.Equal("INSERT INTO [People] ([$$ID], [Name]) SELECT [$$ID], [Name] FROM Temp", builder.GenerateCopyTableStatement("Temp"));

            var error = Assert.Throws<Exception>(() => new SqlCreateTableBuilder("CREATE TABLE [T] ([Na-me] TEXT)"));
            Assert.Equal("Column name has invalid characters", error.Message);
        }
    }
}
