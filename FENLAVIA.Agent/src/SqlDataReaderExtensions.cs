using System.Data;

namespace FENLAVIA.Agent.Services {
/// <summary>
    /// Extension methods for SqlDataReader and IDataReader to work with columns.
    /// </summary>
    public static class SqlDataReaderExtensions {
        /// <summary>
        /// Checks if the reader has a column with the specified name.
        /// </summary>
        /// <param name="reader">The data reader</param>
        /// <param name="columnName">The column name to check</param>
        /// <returns>True if the column exists; otherwise false</returns>
        public static bool HasColumn(this IDataReader reader, string columnName) {
            // GetOrdinal throws IndexOutOfRangeException for an unknown name, which is turned into
            // false. Any other exception still propagates.
            try {
                return reader.GetOrdinal(columnName) >= 0;
            }
            catch (IndexOutOfRangeException) {
                return false;
            }
        }
    }
}
