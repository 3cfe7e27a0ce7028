/*
 * Shapes describing a table by name and columns, with each column's type and default value kept as
 * strings.
 */
using System.Collections.Generic;

namespace PriraTor.AuthorityServer.Contracts.Models
{
    public class TableMetadata
    {
        public string TableName { get; set; }
        /// <summary>
        /// Columns starts as an empty list, so callers can add to it without a null check.
        /// </summary>
        public List<TableColumn> Columns { get; set; } = new List<TableColumn>();
    }

    public class TableColumn
    {
        public string ColumnName { get; set; }
        public string ColumnType { get; set; }
        public bool Required { get; set; }
        public bool Unique { get; set; }
        public string DefaultValue { get; set; }
    }

    public class TableData
    {
    }

    public class TableRow
    {
    }
}
