/*
 * Holds one filter rule: a column name, its type, a comparison and a value.
 */
using Integration.Core;

namespace Integration.BpmOnline.Settings
{
	public class Condition
	{
		public string Column { get; set; }
		public BaseType ColumnType { get; set; }
		public ComparisonType ComparisonType { get; set; }
		public object Value { get; set; }
	}
}
