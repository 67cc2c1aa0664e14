/*
 * Left side of a filter comparison, which names the column by ColumnPath and carries a numeric
 * ExpressionType.
 */
namespace Integration.BpmOnline.Settings.Filters {
	public class LeftExpression {
		public string ClassName { get; set; }
		public int ExpressionType { get; set; }
		public string ColumnPath { get; set; }
	}
}
