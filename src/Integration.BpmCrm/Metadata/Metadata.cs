/*
 * Builds and caches Schema and Column wrappers for BPMSoft entity schemas, keyed by schema name.
 * GetSchemaByName is the single entry point. It fetches the entity schema from the
 * EntitySchemaManager, stores the wrapper in _schemas, then adds columns, and it recurses into
 * GetSchemaByName for every lookup column. AllSchemes and GetTableSchemes first call FillSchemes,
 * which loads every schema the manager lists, and then read from the cache. A schema name
 * therefore always resolves to the same Schema instance within one Metadata object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BPMSoft.Core.Entities;
using Integration.Core;

namespace Integration.BpmCrm.Metadata
{
	public class Metadata : IMetadata
	{
		#region Fields: Private

		private readonly EntitySchemaManager _entitySchemaManager;

		/// <summary>
		/// Cache keyed by schema name; it is filled gradually by GetSchemaByName and completely by
		/// FillSchemes.
		/// </summary>
		private readonly Dictionary<string, ISchema> _schemas = new Dictionary<string, ISchema>();

		#endregion

		#region Constructors: Public

		public Metadata(EntitySchemaManager entitySchemaManager)
		{
			_entitySchemaManager = entitySchemaManager;
		}

		#endregion

		#region Methods: Public

		/// <summary>
		/// Returns the cached wrapper when present. Otherwise it wraps the manager's schema, or
		/// throws when the manager returns null.
		/// </summary>
		public ISchema GetSchemaByName(string name)
		{
			if (_schemas.TryGetValue(name, out var schema))
			{
				return schema;
			}

			var entitySchema = _entitySchemaManager.GetInstanceByName(name);

			if (entitySchema != null)
			{
				var innerSchema = new Schema(entitySchema);
				// The wrapper is cached before its columns are added. A self-referencing or
				// mutually referencing lookup column then finds this instance instead of recursing
				// without end.
				_schemas[name] = innerSchema;

				AddColumns(entitySchema, innerSchema);

				return innerSchema;
			}

			throw new Exception($"Объект {name} не найден");
		}

		public IList<ISchema> AllSchemes()
		{
			FillSchemes();
			return _schemas.Values.ToList();
		}

		public IList<ISchema> AllCatalogsAndDocuments()
		{
			return null;
		}

		/// <summary>
		/// Finds every (schema, column) pair whose column is a lookup to parentSchemaName. All
		/// schemas are loaded first so no referencing schema is missed.
		/// </summary>
		public IList<Tuple<ISchema, IColumn>> GetTableSchemes(string parentSchemaName)
		{
			FillSchemes();

			IList<Tuple<ISchema, IColumn>> result = new List<Tuple<ISchema, IColumn>>(4);

			foreach (var schema in _schemas.Values)
			{
				foreach (var column in schema.Columns)
				{
					if (column.ReferenceSchema != null && column.ReferenceSchema.Name == parentSchemaName)
					{
						result.Add(new Tuple<ISchema, IColumn>(schema, column));
					}
				}
			}

			return result;
		}

		#endregion

		#region Methods: Private

		/// <summary>
		/// Loading a schema already in the cache returns at once, so repeated calls only load
		/// schemas not seen before.
		/// </summary>
		private void FillSchemes()
		{
			var entitySchemas = _entitySchemaManager.GetItems()
				.Select(i => i.SafeInstance);

			foreach (var entitySchema in entitySchemas)
			{
				GetSchemaByName(entitySchema.Name);
			}
		}

		private void AddColumns(EntitySchema entitySchema, Schema schema)
		{
			foreach (var column in entitySchema.Columns)
			{
				AddColumn(column, schema);
			}
		}

		private void AddColumn(EntitySchemaColumn schemaColumn, Schema schema)
		{
			var column = new Column(schemaColumn);

			// Only Guid-typed columns with a reference schema get one, which also loads the
			// referenced schema.
			if (schemaColumn.ReferenceSchema != null && column.Type == BaseType.Guid)
			{
				column.ReferenceSchema = GetSchemaByName(schemaColumn.ReferenceSchema.Name);
			}

			column.IsKey = column.Name == schema.EntitySchema.PrimaryColumn.Name;

			// Dictionary.Add throws if two columns in a schema share a name.
			schema.ColumnsMap.Add(schemaColumn.Name, column);
		}
		#endregion

	}
}
