/*
 * Pairs a column name with a value and its BaseType, as held in Rule.Statements.
 */
namespace Integration.BpmOnline.Settings {

	using Integration.Core;

	public class Statement {
		public string Column { get; set; }
		public object Value { get; set; }
		public BaseType ColumnType { get; set; }
	}
}
