/*
 * A node of a filter tree read from JSON. Items holds child filters by key, and LeftExpression,
 * RightExpression or RightExpressions give the compared column and values, with ComparisonType
 * from Terrasoft.Core.Entities.
 */
namespace Integration.BpmOnline.Settings.Filters {
	using System.Collections.Generic;
	using Terrasoft.Core.Entities;

	public class FilterItem {
		public string ClassName { get; set; }
		public int FilterType { get; set; }
		public int LogicalOperation { get; set; }
		public bool IsEnabled { get; set; }
		public FilterComparisonType ComparisonType { get; set; }
		public LeftExpression LeftExpression { get; set; }
		public RightExpression RightExpression { get; set; }
		public RightExpression[] RightExpressions { get; set; }
		public Dictionary<string, FilterItem> Items { get; set; }
	}
}
