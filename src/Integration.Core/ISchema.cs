/*
 * Describes a table-like structure: its columns, found by name through GetColumn or TryGetColumn,
 * a primary and a display column, and a parent schema.
 */
using System.Collections.Generic;

namespace Integration.Core
{
    public interface ISchema
    {
        string Name { get; }
        string DisplayName { get; }
        IColumn GetColumn(string name);
        IList<IColumn> Columns { get; }
        IColumn PrimaryColumn { get; }
        IColumn DisplayColumn { get; }
        bool TryGetColumn(string key, out IColumn column);
        ISchema ParentSchema { get; }
    }
}
