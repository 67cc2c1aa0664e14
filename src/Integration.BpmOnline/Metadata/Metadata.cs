/*
 * Builds and caches the integration's schema model from the platform's EntitySchemaManager.
 * GetSchemaByName wraps an entity schema, stores it in the cache, then loads its columns. Lookup
 * columns are resolved by calling GetSchemaByName again for the referenced schema. AllSchemes and
 * GetTableSchemes first load every schema the manager lists, then read only the cache.
 * GetTableSchemes returns each schema and column pair whose column refers to the named parent
 * schema.
 */
using Integration.Core;
using Terrasoft.Core.Entities;
using System.Linq;
using System.Collections.Generic;
using System;

namespace Integration.BpmOnline.Metadata
{
	public class Metadata : IMetadata
	{
		public const string PrimaryColumnName = "Id";

		private readonly EntitySchemaManager _entitySchemaManager;

		private readonly Dictionary<string, ISchema> _schemas = new Dictionary<string, ISchema>();

		public Metadata(EntitySchemaManager entitySchemaManager)
		{
			_entitySchemaManager = entitySchemaManager;
		}

		public ISchema GetSchemaByName(string name)
		{
			if (_schemas.TryGetValue(name, out var schemaCache))
			{
				return schemaCache;
			}
			var schema = _entitySchemaManager.GetInstanceByName(name);
			if (schema != null)
			{
				Schema mySchema = new Schema(schema);
				// The schema is cached before AddColumns runs. Without this, schemas that refer to
				// each other or to themselves would recurse endlessly; the second lookup instead
				// returns the partly filled schema.
				_schemas[name] = mySchema;
				AddColumns(schema, mySchema);
				return mySchema;
			}
			// A name the manager cannot resolve throws rather than returning null.
			throw new Exception("Объект " + name + " не найден");
		}

		public IList<ISchema> AllSchemes()
		{
			FillSchemes();
			return _schemas.Values.ToList();
		}

		public IList<ISchema> AllCatalogs()
		{
			return null;
		}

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

		private void FillSchemes()
		{
			foreach (var schema in _entitySchemaManager.GetItems().Select(i => i.SafeInstance))
			{
				GetSchemaByName(schema.Name);
			}
		}

		private void AddColumns(EntitySchema entitySchema, Schema schema)
		{
			foreach (EntitySchemaColumn column in entitySchema.Columns)
			{
				AddColumn(column, schema);
			}
		}

		private void AddColumn(EntitySchemaColumn schemaColumn, Schema schema)
		{
			var column = new Column(schemaColumn);
			if (schemaColumn.ReferenceSchema != null)
			{
				// Only Guid-typed columns get a reference schema; other columns that have one keep
				// it null here.
				if (column.Type == BaseType.ReferenceToCatalogs)
				{
					column.ReferenceSchema = GetSchemaByName(schemaColumn.ReferenceSchema.Name);
				}
			}
			// A column is a key only when its name is exactly "Id".
			column.IsKey = column.Name == PrimaryColumnName;
			schema.ColumnsMap.Add(schemaColumn.Name, column);
		}
	}
}
