/*
 * Pairs a column with a value, forming the Then part of a rule.
 */
namespace Integration.Core
{
    public interface IStatement
    {
        IColumn Column { get; }

        object Value { get; }
    }
}
