using System.Collections.Generic;
using System.Windows.Documents;

namespace DatabaseEditor.Entities
{
    /// <summary>
    /// A database of the printed manual with the table rows of its parameters.
    /// </summary>
    public class DatabaseAndRows
    {
        /// <summary>
        /// Keeps the database and its rows.
        /// </summary>
        public DatabaseAndRows(ParameterDatabaseWrapper database, List<ItemAndInfo<TableRowGroup>> rows)
        {
            Database = database;
            Rows = rows;
        }

        /// <summary>
        /// The configuration or signal database.
        /// </summary>
        public ParameterDatabaseWrapper Database { get; }

        /// <summary>
        /// One row group a parameter, in the database's order.
        /// </summary>
        public List<ItemAndInfo<TableRowGroup>> Rows { get; }
    }
}
