/*
 * Links a source column or a constant value to a target column; QueryBuilder reads SourceColumn
 * only for ColumnToColumn mappings.
 */
using System;

namespace Integration.Core
{
    public interface IMapping
    {
        MappingType Type { get; }

        IColumn SourceColumn { get; }

        IColumn TargetColumn { get; }

        object ConstValue { get; }

        bool UseInDeduplication { get; }

        BaseType ColumnType { get; }

        string ColumnReference { get; }
    }
}
