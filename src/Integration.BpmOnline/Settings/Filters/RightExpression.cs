/*
 * Right side of a filter comparison, whose value sits in Parameter.
 */
namespace Integration.BpmOnline.Settings.Filters {
	public class RightExpression {
		public string ClassName { get; set; }
		public int ExpressionType { get; set; }
		public Parameter Parameter { get; set; }
	}
}
