/*
 * Holds one column's metadata. ReferenceSchema exposes Reference through IColumn, and its setter
 * casts to Schema, so assigning any other ISchema throws InvalidCastException.
 */
using Integration.Core;

namespace Integration._1C.Metadata
{
    public class Column : IColumn
    {
        public BaseType Type { get; set; }

        public ISchema ReferenceSchema { get => Reference; set => Reference = (Schema)value; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public Schema Reference { get; set; }
        
        public bool IsRequired { get; set; }

        public bool IsKey { get; set; }

        public BaseType ColumnType { get; set; }
    }
}
