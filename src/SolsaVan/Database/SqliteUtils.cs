/*
 * Helpers that check a SQLite schema and turn loosely typed column values into .NET types. Each
 * converter treats both null and DBNull as missing and returns the caller's default. Values are
 * first rendered as invariant-culture text and then parsed, so they read the same whatever the
 * machine's locale.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SolsaVan.Database
{
    public static class SqliteUtils
    {
        /// <summary>
        /// Counts sqlite_master rows whose type is 'table' and whose name matches, so views and
        /// indexes with that name give false.
        /// </summary>
        public static bool TableExists(SqliteConnection connection, string table)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @table";
                cmd.Parameters.AddWithValue("@table", table);
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        public static bool ColumnExists(SqliteConnection connection, string table, string column)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info(@table) WHERE name = @column";
                cmd.Parameters.AddWithValue("@table", table);
                cmd.Parameters.AddWithValue("@column", column);
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        public static string SqlValueToString(object value, string default_value = null)
        {
            return IsNull(value) ? default_value : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int SqlValueToInt32(object value, int default_value = 0)
        {
            // Parses the invariant text as an integer: a stored 42 gives 42, while "3.5" or a
            // number beyond the int range fails to parse and gives the default.
            return IsNull(value) || !int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? default_value : result;
        }

        public static bool SqlValueToBoolean(object value, bool default_value = false)
        {
            if (IsNull(value))
            {
                return default_value;
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            // Numeric text comes first, so any nonzero number is true: "2" gives true and "0"
            // gives false.
            if (long.TryParse(text, out long number))
            {
                return number != 0;
            }
            // Otherwise only text bool.TryParse accepts, such as "True" or "false", is read;
            // anything else gives the default.
            return bool.TryParse(text, out bool result) ? result : default_value;
        }

        // Dates are stored in UTC, as CURRENT_TIMESTAMP writes them
        public static DateTime SqlValueToDateTime(object value, DateTime default_value = default(DateTime))
        {
            // A value that is already a DateTime is returned unchanged, with no time-zone
            // adjustment.
            if (value is DateTime date_time)
            {
                return date_time;
            }
            return IsNull(value) || !DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
                                                      DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime result) ? default_value : result;
        }

        /// <summary>
        /// Writes 1 or 0, which SqlValueToBoolean reads back through its numeric branch.
        /// </summary>
        public static int BooleanToSqlValue(bool value)
        {
            return value ? 1 : 0;
        }

        private static bool IsNull(object value)
        {
            return value == null || value == DBNull.Value;
        }
    }
}
