/*
 * Exposes a BPMSoft entity schema as an ISchema, with its columns held in ColumnsMap keyed by
 * column name. Metadata fills ColumnsMap after construction, so the column accessors only work
 * once that has happened. Primary and display columns are found by taking the entity schema's
 * column names and looking them up in the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BPMSoft.Core.Entities;
using Integration.Core;

namespace Integration.BpmCrm.Metadata
{
	public class Schema : ISchema
	{
		public Schema(EntitySchema entitySchema)
		{
			EntitySchema = entitySchema;
		}

		#region Properties: Public

		public EntitySchema EntitySchema { get; }

		public IDictionary<string, IColumn> ColumnsMap { get; } = new Dictionary<string, IColumn>();

		public string Name => EntitySchema.Name;

		public string DisplayName => EntitySchema.Caption;

		/// <summary>
		/// Builds a new list from the map on every read, so changes to the returned list do not
		/// reach the schema.
		/// </summary>
		public IList<IColumn> Columns => ColumnsMap.Values.ToList();

		public IColumn PrimaryColumn
		{
			get
			{
				var columnName = EntitySchema.PrimaryColumn.Name;
				// Throws KeyNotFoundException if the primary column has not been added to
				// ColumnsMap yet.
				return ColumnsMap[columnName];
			}
		}

		public IColumn DisplayColumn
		{
			get
			{
				var columnName = EntitySchema.PrimaryDisplayColumn?.Name;
				if (!string.IsNullOrEmpty(columnName))
				{
					return ColumnsMap[columnName];
				}

				// Used when the entity schema has no primary display column or its name is empty.
				return PrimaryColumn;
			}
		}

		public IColumn GetColumn(string name)
		{
			if (ColumnsMap.TryGetValue(name, out var column))
			{
				return column;
			}

			// Throws a general Exception naming the column and the schema caption; use
			// TryGetColumn to check without throwing.
			throw new Exception($"Колонка {name} не найдена в схеме {DisplayName}");
		}

		public bool TryGetColumn(string key, out IColumn column)
		{
			return ColumnsMap.TryGetValue(key, out column);
		}

		/// <summary>
		/// Always null for these schemas.
		/// </summary>
		public ISchema ParentSchema => null;

		#endregion
	}
}
