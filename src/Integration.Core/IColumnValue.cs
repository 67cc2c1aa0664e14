/*
 * Pairs a column with a value held for it.
 */
namespace Integration.Core
{
    public interface IColumnValue
    {
        IColumn Column { get; }

        object Value { get; }
    }
}
