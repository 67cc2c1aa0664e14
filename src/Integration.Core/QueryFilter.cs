/*
 * One filter condition comparing a column with a value; IsGroup is always false for it.
 */
namespace Integration.Core
{
    public class QueryFilter : IQueryFilterItem
    {
        public IColumn Column { get; set; }
        public ComparisonType ComparisonType { get; set; }
        public object Value { get; set; }

        public bool IsGroup => false;
    }
}
