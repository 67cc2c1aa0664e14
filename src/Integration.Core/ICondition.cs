/*
 * One test in a rule, comparing a column against Value using ComparisonType.
 */
namespace Integration.Core
{
    public interface ICondition
    {
        IColumn Column { get; }

        ComparisonType ComparisonType { get; }

        object Value { get; }
    }
}
