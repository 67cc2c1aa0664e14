/*
 * Holds one filter condition, copied field by field from a ConditionDto. The referenced type is
 * flattened to its Value string, or to null when the DTO has none.
 */
using Integration.Core;

namespace Integration.BpmCrm.Settings
{
    public class Condition
    {
        public string Column { get; set; }
        public BaseType ColumnType { get; set; }
        public ComparisonType ComparisonType { get; set; }
        public object Value { get; set; }
        public BaseType ColumnMultiType { get; set; }
        public string ColumnTypeReference { get; set; }

        public Condition() {}
        public Condition(ConditionDto condition)
        {
            Column = condition.Column;
            Value = condition.Value;
            ColumnType = condition.ColumnType;
            ComparisonType = condition.ComparisonType;
            ColumnMultiType = condition.ColumnMultiType;
            ColumnTypeReference = condition.ColumnTypeReference?.Value;
        }
    }
}
