/*
 * Stores an entity's values in a dictionary keyed by column object, so lookups use the column's
 * own equality. Get throws for a column that was never set, while a column set to null returns
 * null. TryGet tells these two cases apart without throwing. ToDictionary re-keys the values by
 * column name, and enumeration and ToString walk the same dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Integration.Core
{
    public class Entity : IEntity, IEnumerable<KeyValuePair<IColumn, object>>
    {
        private readonly Dictionary<IColumn, object> _columnValues = new Dictionary<IColumn, object>();

        public Entity(ISchema schema)
        {
            Schema = schema;
        }

        public ISchema Schema { get; }

        public bool TryGet(IColumn column, out object value)
        {
            return _columnValues.TryGetValue(column, out value);
        }

        public void Set(IColumn column, object value)
        {
            // Setting a column again replaces its earlier value.
            _columnValues[column] = value;
        }

        public IDictionary<string, object> ToDictionary()
        {
            // Two columns sharing a name make ToDictionary throw an ArgumentException.
            return _columnValues.ToDictionary(kvp => kvp.Key.Name, kvp => kvp.Value);
        }

        public object Get(IColumn column)
        {
            if (_columnValues.TryGetValue(column, out var value))
            {
                return value;
            }

            throw new Exception("Не найдена колонка " + column.DisplayName + " в объекте");
        }

        public IEnumerator<KeyValuePair<IColumn, object>> GetEnumerator()
        {
            return _columnValues.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            var res = new StringBuilder();
            foreach (var columnValue in _columnValues)
            {
                // Each column is written as "Name - value|" on its own line, with null values left
                // blank.
                res.Append(columnValue.Key.Name + " - " + columnValue.Value?.ToString() + "|\n");
            }

            return res.ToString();
        }
    }
}
