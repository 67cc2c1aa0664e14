/*
 * Data holder for one rule condition.
 */
namespace Integration.Core
{
    public class Condition : ICondition
    {
        public IColumn Column { get; set; }
        public ComparisonType ComparisonType { get; set; }
        public object Value { get; set; }
    }
}
