/*
 * Builds the OData address of one record: the schema name followed by a parenthesized,
 * comma-separated list of key=value pairs taken from the entity's values for the given key
 * columns. One variant ends the address with a JSON format option, for reading, updating or
 * deleting the record. The other ends it with a Post action that has operational posting turned
 * off. Both format each key value by column type through KeyToString.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Integration.Core;
using Integration._1C.Metadata;

namespace Integration._1C
{
    public static class EntityPathGenerator
    {
        /// <summary>
        /// Only the initial StringBuilder capacity; longer paths still grow past it.
        /// </summary>
        private const int MaxEntityPathLength = 128;

        public static string GenerateEntityPath(IEntity entity, IList<IColumn> keyColumns)
        {
            var schema = (Schema)entity.Schema;
            var sb = new StringBuilder(MaxEntityPathLength);
            sb.Append(schema.Name);
            sb.Append("(");
            var keyColumnsSize = keyColumns.Count;
            var i = 0;
            foreach (var column in keyColumns)
            {
                sb.Append(column.Name);
                sb.Append("=");
                var key = entity.Get(column);
                sb.Append(KeyToString(column, key));
                i++;
                // A comma goes only between pairs: with two key columns, i becomes 1 and then 2,
                // so only the first pair is followed by a comma.
                if (i < keyColumnsSize)
                {
                    sb.Append(",");
                }
            }
            // For a single guid key this yields Name(Ref_Key=guid'…')?$format=json.
            sb.Append(")?$format=json");
            return sb.ToString();
        }
        
        public static string GenerateDocumentPostEntityPath(IEntity entity, IList<IColumn> keyColumns)
        {
            var schema = (Schema)entity.Schema;
            var sb = new StringBuilder(MaxEntityPathLength);
            sb.Append(schema.Name);
            sb.Append("(");
            var keyColumnsSize = keyColumns.Count;
            var i = 0;
            foreach (var column in keyColumns)
            {
                sb.Append(column.Name);
                sb.Append("=");
                var key = entity.Get(column);
                sb.Append(KeyToString(column, key));
                i++;
                if (i < keyColumnsSize)
                {
                    sb.Append(",");
                }
            }
            sb.Append(")/Post");
            sb.Append("?PostingModeOperational=false");
            return sb.ToString();
        }

        /// <summary>
        /// Guids become guid'…'. Strings are single-quoted with inner quotes doubled, so O'Neil
        /// becomes 'O''Neil', and a null string becomes ''. DateTime uses the sortable "s" pattern
        /// yyyy-MM-ddTHH:mm:ss. Other types use invariant culture, so 1.5 never becomes "1,5".
        /// </summary>
        private static string KeyToString(IColumn column, object key)
        {
            switch (column.Type)
            {
                case BaseType.Guid:
                    return string.Format("guid'{0}'", key);
                case BaseType.String:
                    return "'" + ((string) key)?.Replace("'", "''") + "'";
                case BaseType.DateTime:
                    return "datetime'" + ((DateTime) key).ToString("s") + "'";
                default:
                    return System.Convert.ToString(key, CultureInfo.InvariantCulture);
            }
        }
    }
}
