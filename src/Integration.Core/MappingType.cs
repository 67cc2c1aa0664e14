/*
 * Kinds of mapping: copy from a source column, or set a constant value.
 */
namespace Integration.Core
{
    public enum MappingType
    {
        ColumnToColumn = 0,
        
        ConstValue = 1
    }
}
