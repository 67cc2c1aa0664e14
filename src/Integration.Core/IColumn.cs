/*
 * Describes one column: its name, value type, key and required flags, and a schema it references.
 */
namespace Integration.Core
{
    public interface IColumn
    {
        string Name { get; }

        string DisplayName { get; }

        BaseType Type { get; }

        ISchema ReferenceSchema { get; set; }

        bool IsRequired { get; }

        bool IsKey { get; }

        BaseType ColumnType { get; set; }
    }
}
