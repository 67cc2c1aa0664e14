/*
 * A column mapping from a source column or constant to a target column. Integration uses
 * UseInDeduplication to pick the target columns compared when deduplicating inserts.
 */
namespace Integration.Core
{
    /// <inheritdoc/>
    public class Mapping : IMapping
    {
        /// <inheritdoc/>
        public MappingType Type { get; set; }
        /// <inheritdoc/>
        public IColumn SourceColumn { get; set; }
        /// <inheritdoc/>
        public IColumn TargetColumn { get; set; }
        /// <inheritdoc/>
        public object ConstValue { get; set; }
        /// <inheritdoc/>
        public bool UseInDeduplication { get; set; }
        public BaseType ColumnType { get; set; }
        public string ColumnReference { get; set; }
    }
}
