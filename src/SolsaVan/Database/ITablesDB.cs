/*
 * Declares the storage contract for user-defined tables, their columns and their rows. Tables are
 * created and looked up by name, but they are queried, altered and dropped by an integer table ID.
 */
using System.Collections.Generic;
using PriraTor.AuthorityServer.Contracts.Models;

namespace SolsaVan.Database
{
    public interface ITablesDB
    {
        List<string> GetTableNames();

        List<TableMetadata> GetTableMetadata();

        TableMetadata GetTableMetadata(string table_name);

        /// <summary>
        /// Returns the rows between start and end, filtered by the search text and sorted by the
        /// named column and direction.
        /// </summary>
        TableData GetTableData(int table_id, int start, int end, string search, string sort_column, string sort_direction);

        TableMetadata CreateTable(string table_name);
        
        TableMetadata AlterColumn(int tableId, TableColumn column, string newColumnName);

        bool DropTable(int table_id);

        TableMetadata AddColumnToTable(int table_id, string column_name, string column_type, bool is_required, bool is_unique);

        TableMetadata DeleteColumnFromTable(int table_id, string column_name);

        /// <summary>
        /// Takes a single row and returns a TableRow, which covers both adding and updating.
        /// </summary>
        TableRow AddOrUpdateTableRow(int table_id, TableRow row);

        bool UpdateWholeTable(int table_id, List<TableRow> rows);

        bool DeleteTableRow(int table_id, int row_id);
    }
}
