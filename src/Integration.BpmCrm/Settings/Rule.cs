/*
 * Rule groups conditions and statements under a name, with an active flag and a serialized form.
 * The Dto classes give the same content the flat JSON shape, in which a column's reference schema
 * is wrapped in ReferenceSchemaDto. Statement has a constructor that turns a StatementDto into a
 * Statement.
 */
using System.Collections.Generic;

namespace Integration.BpmCrm.Settings
{
	public class Rule
	{
		#region Properties: Public

		public bool IsActive { get; set; }

		public string Name { get; set; }

		public string Serialized { get; set; }

		public List<Condition> Conditions { get; set; }

		public List<Statement> Statements { get; set; }

		#endregion
	}

	public class RuleDto
	{
		#region Properties: Public

		/// <summary>
		/// The DTO lists carry column names with their BaseTypes and values.
		/// </summary>
		public List<ConditionDto> Conditions { get; set; }

		public List<StatementDto> Statements { get; set; }

		#endregion
	}

	public class ConditionDto
	{
		#region Properties: Public

		public string Column { get; set; }

		public Core.BaseType ColumnType { get; set; }

		public Core.ComparisonType ComparisonType { get; set; }

		public object Value { get; set; }

		/// <summary>
		/// A second BaseType carried alongside ColumnType, copied unchanged into Statement by its
		/// constructor.
		/// </summary>
		public Core.BaseType ColumnMultiType { get; set; }

		public ReferenceSchemaDto ColumnTypeReference { get; set; }

		#endregion
	}

	public class StatementDto
	{
		#region Properties: Public

		public string Column { get; set; }

		public object Value { get; set; }

		public Core.BaseType ColumnType { get; set; }

		public Core.BaseType ColumnMultiType { get; set; }

		public ReferenceSchemaDto ColumnTypeReference { get; set; }

		#endregion
	}

	/// <summary>
	/// Wraps a reference schema name string in Value.
	/// </summary>
	public class ReferenceSchemaDto
	{
		#region Properties: Public

		public string Value { get; set; }

		#endregion
	}
}
