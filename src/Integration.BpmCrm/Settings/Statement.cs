/*
 * One statement of a rule: a column, the value for it, and the column's type details. It can be
 * built from a StatementDto, which reduces the wrapped reference schema to its plain name.
 */
using Integration.Core;

namespace Integration.BpmCrm.Settings
{
	public class Statement
	{
		#region Constructors: Public

		/// <summary>
		/// Creates an empty statement whose properties are set afterwards.
		/// </summary>
		public Statement()
		{
		}

		public Statement(StatementDto statement)
		{
			Column = statement.Column;
			Value = statement.Value;
			ColumnType = statement.ColumnType;
			ColumnMultiType = statement.ColumnMultiType;
			// Null when the DTO carries no reference schema.
			ColumnTypeReference = statement.ColumnTypeReference?.Value;
		}

		#endregion

		#region Properties: Public

		public string Column { get; set; }

		public object Value { get; set; }

		public BaseType ColumnType { get; set; }

		public BaseType ColumnMultiType { get; set; }

		public string ColumnTypeReference { get; set; }

		#endregion
	}
}
