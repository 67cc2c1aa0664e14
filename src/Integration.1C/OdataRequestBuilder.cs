/*
 * Turns an IQuery into a relative OData query string: a resource path, then an optional $select
 * and $filter. BuildQueryString picks between an ordinary schema and a table part. A table part is
 * read through its parent resource, with its columns and its own filters prefixed by the table
 * part's DisplayName. Filter trees are serialized recursively through SerializeFilters and
 * SerializeFilter. ValueToString turns each filter value into a literal matching its column type.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Integration._1C.Metadata;
using Integration.Core;

namespace Integration._1C
{
    public class OdataRequestBuilder : IOdataRequestBuilder
    {
        private const int MaxRequestLength = 128;

        private void AddSelect(StringBuilder sb, IQuery query)
        {
            // With no columns, $select is omitted and the service returns every field.
            if (query.Columns.Count > 0)
            {
                sb.Append("&$select=");
                sb.Append(string.Join(",", query.Columns.Select(c => c.Name)));
            }
        }

        /// <summary>
        /// IsNull and IsNotNull map to eq and ne. ValueToString pairs them with a type-specific
        /// empty value, so a null check becomes a comparison against that value. Contain and
        /// NotContain reach the default case but never use it, because SerializeFilter handles them
        /// first.
        /// </summary>
        private string ComparisonTypeToString(ComparisonType comparisonType)
        {
            switch (comparisonType)
            {
                case ComparisonType.Equal:
                    return "eq";
                case ComparisonType.NotEqual:
                    return "ne";
                case ComparisonType.Greater:
                    return "gt";
                case ComparisonType.GreaterOrEqual:
                    return "ge";
                case ComparisonType.Less:
                    return "lt";
                case ComparisonType.LessOrEqual:
                    return "le";
                case ComparisonType.IsNull:
                    return "eq";
                case ComparisonType.IsNotNull:
                    return "ne";
                default:
                    return "eq";
            }
        }

        /// <summary>
        /// Each type casts Value directly. An Integer column must therefore hold a boxed int, and
        /// for example a boxed long throws InvalidCastException. Types not listed throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private string ValueToString(QueryFilter queryFilter)
        {
            switch (queryFilter.Column.Type)
            {
                case BaseType.Integer:
                    if (queryFilter.ComparisonType == ComparisonType.IsNull || queryFilter.ComparisonType == ComparisonType.IsNotNull)
                        return "''";
                    return ((int) queryFilter.Value).ToString(CultureInfo.InvariantCulture);
                case BaseType.Double:
                    if (queryFilter.ComparisonType == ComparisonType.IsNull || queryFilter.ComparisonType == ComparisonType.IsNotNull)
                        return "''";
                    return ((double) queryFilter.Value).ToString(CultureInfo.InvariantCulture);
                case BaseType.Boolean:
                    if (queryFilter.ComparisonType == ComparisonType.IsNull || queryFilter.ComparisonType == ComparisonType.IsNotNull)
                        return "false";
                    // bool.ToString gives "True" or "False"; lowering it gives the OData literals
                    // true and false.
                    return ((bool) queryFilter.Value).ToString().ToLower();
                case BaseType.String:
                    if (queryFilter.ComparisonType == ComparisonType.IsNull || queryFilter.ComparisonType == ComparisonType.IsNotNull)
                        return "''";
                    return "'" + ((string) queryFilter.Value)?.Replace("'", "''") + "'";
                case BaseType.Enum:
                    if (queryFilter.ComparisonType == ComparisonType.IsNull || queryFilter.ComparisonType == ComparisonType.IsNotNull)
                        return "''";
                    return string.Format("'{0}'", queryFilter.Value);
                case BaseType.Guid:
                    if (queryFilter.ComparisonType == ComparisonType.IsNull || queryFilter.ComparisonType == ComparisonType.IsNotNull)
                        return string.Format("guid'{0}'", Guid.Empty);
                    return string.Format("guid'{0}'", (Guid) queryFilter.Value);
                case BaseType.DateTime:
                    if (queryFilter.ComparisonType == ComparisonType.IsNull || queryFilter.ComparisonType == ComparisonType.IsNotNull)
                        return "datetime'" + DateTime.MinValue.ToString("s") + "'";
                    return "datetime'" + ((DateTime) queryFilter.Value).ToString("s") + "'";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void AddFilters(StringBuilder sb, IQuery query)
        {
            if (query.Filters != null && query.Filters.Filters.Any())
            {
                sb.Append("&$filter=");
                sb.Append(SerializeFilters(query.Filters));
            }
        }

        private string SerializeFilters(FilterCollection filters, string prefixColumn = null)
        {
            // Every item at one level shares a single operator; mixing and/or needs a nested
            // group.
            var logicalOperation = filters.LogicalOperation == LogicalOperation.And ? " and " : " or ";
            return string.Join(logicalOperation,
                filters.Filters.Select(f => SerializeFilter(f, prefixColumn)));
        }

        private string SerializeFilter(IQueryFilterItem filterItem, string prefixColumn)
        {
            if (filterItem.IsGroup)
            {
                var collection = (FilterCollection)filterItem;
                // Groups recurse with the same prefix and are parenthesized. An And collection
                // holding filter A and an Or group of B and C serializes as "A and (B or C)".
                return "(" + SerializeFilters(collection, prefixColumn) + ")";
            }
            else
            {
                var filter = (QueryFilter)filterItem;
                // With prefix Goods, column Price becomes Goods/Price, addressing a field inside
                // the parent's table part.
                var columnName = string.IsNullOrEmpty(prefixColumn) ? filter.Column.Name : prefixColumn + "/" + filter.Column.Name;
                var valueString = ValueToString(filter);
                if (filter.ComparisonType == ComparisonType.Contain)
                {
                    // substringof takes the searched value first and the column second.
                    return "substringof(" + valueString + ", " + columnName + ")";
                }

                if (filter.ComparisonType == ComparisonType.NotContain)
                {
                    return "not (substringof(" + valueString + ", " + columnName + "))";
                }
                var comparisonType = ComparisonTypeToString(filter.ComparisonType);
                return columnName + " " + comparisonType + " " + valueString;
            }
        }

        public string BuildQueryString(IQuery query)
        {
            // Table parts cannot be addressed directly, so they take a separate path through the
            // parent resource.
            return ((Schema) query.Schema).Type == ObjectClass.TablePart ? BuildTablePartQuery(query) : BuildQuery(query);
        }

        private string BuildQuery(IQuery query)
        {
            var schema = (Schema)query.Schema;
            var sb = new StringBuilder(MaxRequestLength);
            if (schema.FromFunction != null)
            {
                // For a function-based schema, only the first two '_'-separated parts of the name
                // are kept. "A_B_C" with function F gives "A_B/F()". A name without '_' throws
                // IndexOutOfRangeException.
                var splitted = schema.Name.Split('_');
                sb.Append(splitted [0]);
                sb.Append("_");
                sb.Append(splitted [1]);
                sb.Append("/");
                sb.Append(schema.FromFunction.Name);
                sb.Append("()");
            }
            else
            {
                sb.Append(schema.Name);
                if (query.Function != null)
                {
                    sb.Append("/");
                    sb.Append(query.Function.Name);
                    sb.Append("()");
                }
            }
            // Each option added after this starts with '&', so the result looks like
            // Name/?&$select=…&$filter=….
            sb.Append("/?");
            AddSelect(sb, query);
            AddFilters(sb, query);
            return sb.ToString();
        }

        private string BuildTablePartQuery(IQuery query)
        {
            var schema = (Schema)query.Schema;
            var sb = new StringBuilder(MaxRequestLength);
            sb.Append(schema.ParentSchema.Name);
            sb.Append("/?");
            AddTablePartSelect(sb, query);
            AddTablePartFilters(sb, query);
            return sb.ToString();
        }

        /// <summary>
        /// Unlike AddSelect, this always writes $select, and it qualifies each column as
        /// DisplayName/Column.
        /// </summary>
        private void AddTablePartSelect(StringBuilder sb, IQuery query)
        {
            sb.Append("&$select=");
            sb.Append(string.Join(",", query.Columns.Select(c => query.Schema.DisplayName + "/" + c.Name)));
        }
        
        private void AddTablePartFilters(StringBuilder sb, IQuery query)
        {
            // Parent filters stay unprefixed because they test the parent's own fields. The table
            // part's filters are prefixed with DisplayName. Each collection is parenthesized and,
            // when both exist, they are joined with " and ".
            if (query.ParentFilters != null && query.ParentFilters.Filters.Any())
            {
                sb.Append("&$filter=");
                AddFilterToTableQuery(sb, query.ParentFilters);
                if (query.Filters != null && query.Filters.Filters.Any())
                {
                    sb.Append(" and ");
                    AddFilterToTableQuery(sb, query.Filters, query.Schema.DisplayName);
                }
            }
            else if (query.Filters != null && query.Filters.Filters.Any())
            {
                sb.Append("&$filter=");
                AddFilterToTableQuery(sb, query.Filters, query.Schema.DisplayName);
            }
        }

        private void AddFilterToTableQuery(StringBuilder sb, FilterCollection filters, string prefixColumn = null)
        {
            sb.Append("(");
            sb.Append(SerializeFilters(filters, prefixColumn));
            sb.Append(")");
        }
    }
}
