/*
 * Plain data shapes for a filter tree, read from JSON by SyncObject.Filters. A FilterItem either
 * compares a left expression, given by a column path, with one or more right expressions, or
 * groups child FilterItems in Items under a logical operation. Each right expression carries a
 * Parameter holding a value and an integer data value type.
 */
using System.Collections.Generic;
using BPMSoft.Core.Entities;

namespace Integration.BpmCrm.Settings.Filters
{
	public class FilterItem
	{
		#region Properties: Public

		public string ClassName { get; set; }

		public int FilterType { get; set; }

		public int LogicalOperation { get; set; }

		public bool IsEnabled { get; set; }

		public FilterComparisonType ComparisonType { get; set; }

		public LeftExpression LeftExpression { get; set; }

		public RightExpression RightExpression { get; set; }

		public RightExpression[] RightExpressions { get; set; }

		/// <summary>
		/// Child filters keyed by name; the same FilterItem shape nests to any depth.
		/// </summary>
		public Dictionary<string, FilterItem> Items { get; set; }

		#endregion
	}

	public class LeftExpression
	{
		#region Properties: Public

		public string ClassName { get; set; }

		public int ExpressionType { get; set; }

		public string ColumnPath { get; set; }

		#endregion
	}

	public class Parameter
	{
		#region Properties: Public

		public int DataValueType { get; set; }

		public object Value { get; set; }

		#endregion
	}

	/// <summary>
	/// Single values are in FilterItem.RightExpression, and value lists are in RightExpressions.
	/// </summary>
	public class RightExpression
	{
		#region Properties: Public

		public string ClassName { get; set; }

		public int ExpressionType { get; set; }

		public Parameter Parameter { get; set; }

		#endregion
	}
}
