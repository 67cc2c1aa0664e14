/*
 * Describes what to read: a schema, a duplicate-free set of columns, filters, parent filters and a
 * function.
 */
using System.Collections.Generic;

namespace Integration.Core
{
    public interface IQuery
    {
        ISchema Schema { get; }

        ISet<IColumn> Columns { get; }

        FilterCollection Filters { get; }

        FilterCollection ParentFilters { get; }

        Function Function { get; }
    
    }
}
