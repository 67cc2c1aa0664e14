/*
 * Groups child filter items, which may themselves be groups, in insertion order under one
 * LogicalOperation. IsGroup is always true.
 */
using System.Collections.Generic;

namespace Integration.Core
{
    public class FilterCollection : IQueryFilterItem
    {
        public LogicalOperation LogicalOperation { get; set; }

        public void Add(IQueryFilterItem filter)
        {
            _filters.Add(filter);
        }

        public bool IsGroup => true;

        public IEnumerable<IQueryFilterItem> Filters => _filters;
        private readonly List<IQueryFilterItem> _filters = new List<IQueryFilterItem>();
    }
}
