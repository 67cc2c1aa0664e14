/*
 * A row of values keyed by column and tied to a schema; it enumerates column-value pairs, and
 * TryGet reports through its return value whether a value was found.
 */
using System.Collections.Generic;

namespace Integration.Core
{
    public interface IEntity : IEnumerable<KeyValuePair<IColumn, object>>
    {
        ISchema Schema { get; }

        object Get(IColumn column);

        bool TryGet(IColumn column, out object value);

        void Set(IColumn column, object value);

        IDictionary<string, object> ToDictionary();

        new string ToString(); 
    }
}
