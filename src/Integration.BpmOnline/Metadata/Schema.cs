/*
 * Wraps a platform entity schema as ISchema. Name and caption come from the entity schema, and
 * columns come from ColumnsMap, which Metadata fills by column name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Integration.Core;
using Terrasoft.Core.Entities;

namespace Integration.BpmOnline.Metadata
{
	public class Schema : ISchema
	{
		public EntitySchema EntitySchema { get; }

		public IDictionary<string, IColumn> ColumnsMap { get; } = new Dictionary<string, IColumn>();

		public Schema(EntitySchema entitySchema)
		{
			EntitySchema = entitySchema;
		}

		public string Name => EntitySchema.Name;

		public string DisplayName => EntitySchema.Caption;

		/// <summary>
		/// Each read copies the map's values into a new list.
		/// </summary>
		public IList<IColumn> Columns => ColumnsMap.Values.ToList();

		/// <summary>
		/// Throws KeyNotFoundException if the primary column is missing from ColumnsMap.
		/// </summary>
		public IColumn PrimaryColumn => ColumnsMap[EntitySchema.PrimaryColumn.Name];

		public IColumn DisplayColumn
		{
			get
			{
				// Falls back to the primary column when the entity has no display column or its
				// name is empty. For example, a schema with only an Id column returns Id.
				var displayColumnName = EntitySchema.PrimaryDisplayColumn?.Name;
				if (!string.IsNullOrEmpty(displayColumnName))
				{
					return ColumnsMap[displayColumnName];
				}

				return PrimaryColumn;
			}
		}

		public IColumn GetColumn(string name)
		{
			if (ColumnsMap.TryGetValue(name, out var column))
			{
				return column;
			}
			// Throws a general Exception naming the column and the schema caption.
			throw new Exception("Колонка " + name + " не найдена в схеме " + DisplayName);
		}

		public bool TryGetColumn(string key, out IColumn column)
		{
			return ColumnsMap.TryGetValue(key, out column);
		}

		public ISchema ParentSchema => null;
	}
}
