/*
 * Wraps a platform entity schema column as IColumn. Name, caption and required flag are read from
 * it, and its CLR value type is mapped to a BaseType; Metadata sets the key flag and reference
 * schema afterwards.
 */
using System;
using System.Collections.Generic;
using Integration.Core;
using Terrasoft.Core.Entities;

namespace Integration.BpmOnline.Metadata
{
	public class Column : IColumn
	{
		public EntitySchemaColumn EntitySchemaColumn { get; }

		/// <summary>
		/// Guid maps to ReferenceToCatalogs, so any Guid column reports that type. Types not listed
		/// here fall back to Other in GetType, e.g. a byte[] column.
		/// </summary>
		private readonly IDictionary<Type, BaseType> _types = new Dictionary<Type, BaseType>()
		{
			{ typeof(Guid), BaseType.ReferenceToCatalogs},
			{ typeof(int), BaseType.Integer},
			{ typeof(decimal), BaseType.Decimal},
			{ typeof(string), BaseType.String},
			{ typeof(bool), BaseType.Boolean},
			{ typeof(DateTime), BaseType.DateTime}
		};

		public Column(EntitySchemaColumn entitySchemaColumn)
		{
			EntitySchemaColumn = entitySchemaColumn; 
		}

		public string Name => EntitySchemaColumn.Name;

		public string DisplayName => EntitySchemaColumn.Caption;

		public BaseType Type => GetType(EntitySchemaColumn.ValueType);

		public ISchema ReferenceSchema { get; set; }

		public bool IsRequired => EntitySchemaColumn.IsDBRequirement;

		public bool IsKey { get; set; }
		public BaseType ColumnType { get; set; }

		private BaseType GetType(Type valueType)
		{
			if (_types.TryGetValue(valueType, out var bType))
			{
				return bType;
			}

			return BaseType.Other;
		}
	}
}
