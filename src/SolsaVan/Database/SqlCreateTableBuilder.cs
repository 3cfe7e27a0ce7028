/*
 * Parses a SQL CREATE TABLE statement into table metadata (a name and a column list), lets callers
 * remove columns, and builds SQL again from the edited metadata. The constructor parses once, and
 * later changes to TableInfo or TableName show up in the SQL generated afterwards.
 * GenerateCreateStatement can write the structure under another table name.
 * GenerateCopyTableStatement then builds an INSERT ... SELECT over the remaining columns between
 * two table names.
 */
using PriraTor.AuthorityServer.Contracts.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NLog;

namespace SolsaVan.Database
{
    public class SqlCreateTableBuilder
    {
        private readonly string _originalCreateStmt;
        public string TableName { get { return TableInfo.TableName; } set { TableInfo.TableName = value; } }

        public TableMetadata TableInfo { get; }

        static ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Anchored at both ends, and the greedy columns group runs to the last closing
        /// parenthesis. The table name may hold letters, digits, underscores and spaces, with
        /// optional brackets.
        /// </summary>
        private Regex TableStructurePattern = new Regex(@"^CREATE TABLE\s+[\[]?(?<tablename>[A-Z0-9_ ]+)[\]]?\s+\(\s*(?<columns>.+)\s*\)\s*$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Column names must be bracketed. Whatever follows the type is captured whole as options.
        /// </summary>
        public static Regex ColumnPattern = new Regex(@"^\s*\[(?<name>[A-Z0-9_ \'\$]+)\]\s+(?<type>TEXT|DATETIME|INTEGER|DECIMAL|NUMERIC|DOUBLE|REAL)\s*(?<options>.*)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// A default is either a single-quoted literal with no inner quotes or a bare run ending at
        /// whitespace, a comma or a quote.
        /// </summary>
        private Regex DefaultPattern = new Regex(@"DEFAULT\s+(?<default>\'[^\']*\'|[^\'\s,]+)", RegexOptions.IgnoreCase);

        public SqlCreateTableBuilder(string create_stmt)
        {
            _originalCreateStmt = create_stmt;
            TableInfo = this.ParseCreateStatement(create_stmt);
        }

        public bool DeleteColumn(string column_name)
        {
            // Matching is exact and case-sensitive, and only the first column with that name is
            // removed. A missing name returns false.
            var c = TableInfo.Columns.FirstOrDefault(col => col.ColumnName == column_name);
            if (c != null) {
                
                return TableInfo.Columns.Remove(c);
            }
            return false;
        }

        public string GenerateCreateStatement(string temp_table_name = null)
        {
            string the_table_name = temp_table_name == null ? this.TableInfo.TableName : temp_table_name;
            string createStmt = "CREATE TABLE [" + the_table_name + "] (";

            List<string> columns = new List<string>();
            foreach (var col in this.TableInfo.Columns)
            {
                string theCol = "[" + col.ColumnName + "] " + col.ColumnType;
                theCol += col.Required ? " NOT NULL" : "";
                theCol += col.Unique ? " UNIQUE" : "";
                // The check runs on the text built so far, so "[$$ID] INTEGER" gets PRIMARY KEY,
                // but "[$$ID] INTEGER NOT NULL" does not.
                theCol += theCol.Equals("[$$ID] INTEGER", StringComparison.OrdinalIgnoreCase) ? "  PRIMARY KEY" : "";
                // The default is written back exactly as parsed, quotes included.
                theCol += string.IsNullOrEmpty(col.DefaultValue) ? "" : " DEFAULT " + col.DefaultValue;
                columns.Add(theCol);
            }
            string remainStmt = " )";
            return createStmt + string.Join(", ", columns) + remainStmt;
        }

        public string GenerateCopyTableStatement(string from_table = null, string to_table = null)
        {
            // When only one name is given, the table's own name fills the other. For example,
            // from_table "tmp" gives INSERT INTO [table] ... FROM [tmp].
            if (from_table == null && to_table == null)
            {
                throw new ArgumentException("Both from_table and to_table cannot be null");
            }
            else if (from_table == null)
            {
                from_table = TableInfo.TableName;
            }
            else if (to_table == null)
            {
                to_table = TableInfo.TableName;
            }


            //INSERT INTO t1 (a, b)
            //  SELECT c, d FROM t2
            string headerList = string.Join(", ", TableInfo.Columns.Select(col => "[" + col.ColumnName + "]"));
            string insertStmt = "INSERT INTO [" + to_table + "] (" + headerList + ") SELECT " + headerList + " FROM [" + from_table + "]";
            return insertStmt;
        }

        private TableMetadata ParseCreateStatement(string create_stmt)
        {
            TableMetadata meta = new TableMetadata();
            var match = this.TableStructurePattern.Match(create_stmt);
            if (match.Success)
            {
                meta.TableName = match.Groups["tablename"].Value;

                // Table Columns:
                // - columns delimited by comma, trim whitespace
                // - format: "[<column-name>] <type> <options>"
                // - type = (TEXT|DATETIME|INTEGER|DECIMAL|NUMERIC|DOUBLE|REAL)
                var columns_string = match.Groups["columns"].Value;
                // Every comma starts a new piece, including one inside a quoted default. Each
                // piece must match ColumnPattern or the exception below is thrown.
                var columns = columns_string.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var col in columns)
                {
                    match = ColumnPattern.Match(col);
                    if (match.Success)
                    {
                        TableColumn theCol = new TableColumn();

                        theCol.ColumnName = match.Groups["name"].Value;
                        theCol.ColumnType = match.Groups["type"].Value;

                        string options = match.Groups["options"].Value;
                        // This is a plain substring search over the options, so the words
                        // appearing anywhere there, even inside a default literal, set the flag.
                        if (options.IndexOf("NOT NULL", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            theCol.Required = true;
                        }
                        if (options.IndexOf("UNIQUE", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            theCol.Unique = true;
                        }
                        match = DefaultPattern.Match(options);
                        if (match.Success)
                        {
                            theCol.DefaultValue = match.Groups["default"].Value;
                        }
                        meta.Columns.Add(theCol);
                    }
                    else
                    {
                        // Thrown for any piece that fails ColumnPattern, whether the name or the
                        // type is what failed.
                        throw new Exception("Column name has invalid characters");
                    }
                }
            }
            // A statement that does not match TableStructurePattern yields metadata with no name
            // and no columns, without an exception.
            return meta;
        }


    }
}
