/*
 * Wraps one BPMSoft entity schema column behind the IColumn interface and reads its name, caption
 * and required flag straight from that column. Metadata creates each instance and then fills
 * ReferenceSchema and IsKey. The column's CLR value type is turned into a BaseType through a fixed
 * lookup table.
 */
using System;
using System.Collections.Generic;
using BPMSoft.Core.Entities;
using Integration.Core;

namespace Integration.BpmCrm.Metadata
{
	public class Column : IColumn
	{
		/// <summary>
		/// Maps CLR value types to BaseType. Decimal maps to Double, and any type not listed here,
		/// such as long or Guid?, maps to Undefined.
		/// </summary>
		private readonly IDictionary<Type, BaseType> _types = new Dictionary<Type, BaseType>
		{
			{ typeof(Guid), BaseType.Guid },
			{ typeof(int), BaseType.Integer },
			{ typeof(decimal), BaseType.Double },
			{ typeof(string), BaseType.String },
			{ typeof(bool), BaseType.Boolean },
			{ typeof(DateTime), BaseType.DateTime }
		};

		public Column(EntitySchemaColumn entitySchemaColumn)
		{
			EntitySchemaColumn = entitySchemaColumn;
		}

		#region Properties: Public

		public EntitySchemaColumn EntitySchemaColumn { get; }

		public string Name => EntitySchemaColumn.Name;

		public string DisplayName => EntitySchemaColumn.Caption;

		/// <summary>
		/// Recomputed on each read from the wrapped column's ValueType through GetType.
		/// </summary>
		public BaseType Type => GetType(EntitySchemaColumn.ValueType);

		/// <summary>
		/// Set by Metadata only for Guid columns that refer to another schema; otherwise null.
		/// </summary>
		public ISchema ReferenceSchema { get; set; }

		public bool IsRequired => EntitySchemaColumn.IsDBRequirement;

		/// <summary>
		/// Metadata sets this to true when the column's name equals the entity schema's primary
		/// column name.
		/// </summary>
		public bool IsKey { get; set; }
		public BaseType ColumnType { get; set; }

		/// <summary>
		/// Looks up the value type in _types and falls back to BaseType.Undefined for anything
		/// unmapped.
		/// </summary>
		private BaseType GetType(Type valueType)
		{
			if (_types.TryGetValue(valueType, out var baseType))
			{
				return baseType;
			}

			return BaseType.Undefined;
		}

		#endregion
	}
}
