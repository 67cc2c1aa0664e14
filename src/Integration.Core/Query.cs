/*
 * A query against one schema: a column set that ignores duplicates, filters that start empty, and
 * parent filters that start null.
 */
using System.Collections.Generic;

namespace Integration.Core
{
    public class Query : IQuery
    {
        public Query(ISchema schema)
        {
            Schema = schema;
        }

        public ISet<IColumn> Columns { get; } = new HashSet<IColumn>();
        public ISchema Schema { get; }
        public FilterCollection Filters { get; set; } = new FilterCollection();
        public FilterCollection ParentFilters { get; set; }
        public Function Function { get; set; }
    }
}
