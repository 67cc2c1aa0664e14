/*
 * Value inside a right-hand filter expression, with DataValueType as an integer code.
 */
namespace Integration.BpmOnline.Settings.Filters {
	public class Parameter {
		public int DataValueType { get; set; }
		public object Value { get; set; }
	}
}
