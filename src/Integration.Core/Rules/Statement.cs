/*
 * Pairs a column with a value.
 */
namespace Integration.Core
{
    public class Statement : IStatement
    {
        public IColumn Column { get; set; }
        public object Value { get; set; }
    }
}
