// Stand-in for the BPMSoft platform (BPMSoft.Core.Entities, BPMSoft.Common): entity schemas derived from the
// PostgreSQL catalog, EntitySchemaQuery and Entity; only the members the 1C connector calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BPMSoft.Common;
using BPMSoft.Core.DB;
using Npgsql;

namespace BPMSoft.Common
{
	public enum LogicalOperationStrict
	{
		And,
		Or
	}

	public static class EnumerableExtensions
	{
		public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
		{
			foreach (var item in items)
			{
				collection.Add(item);
			}
		}
	}
}

namespace BPMSoft.Core.Entities
{
	public enum FilterComparisonType
	{
		IsNull = 1,
		IsNotNull = 2,
		Equal = 3,
		NotEqual = 4,
		Less = 5,
		LessOrEqual = 6,
		Greater = 7,
		GreaterOrEqual = 8,
		Contain = 11,
		NotContain = 12
	}

	public enum EntitySchemaKind
	{
		Table,
		Operation,
		Command
	}

	public enum EntityChangeType
	{
		None,
		Inserted,
		Updated,
		Deleted
	}

	public enum StoringObjectState
	{
		NotChanged,
		Changed
	}

	public class EntitySchemaManager
	{
		private readonly UserConnection _userConnection;
		private Dictionary<string, EntitySchema> _schemas;

		public EntitySchemaManager(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		/// <summary>
		/// A name with no schema gives null in this stub, unlike the platform, which throws
		/// ItemNotFoundException.
		/// </summary>
		public EntitySchema GetInstanceByName(string name)
		{
			return Schemas.TryGetValue(name, out var schema) ? schema : null;
		}

		public IEnumerable<EntitySchemaManagerItem> GetItems()
		{
			return Schemas.Values.Select(s => new EntitySchemaManagerItem { SafeInstance = s }).ToList();
		}

		private Dictionary<string, EntitySchema> Schemas => _schemas ?? (_schemas = LoadSchemas());

		/// <summary>
		/// Unlike the platform, whose schemas come from the configuration, this stub builds one
		/// schema per base table of the public PostgreSQL schema on first use and keeps them for
		/// the manager's lifetime. A column's ReferenceSchema is the table its foreign key points
		/// to, and its Caption is just its name.
		/// </summary>
		private Dictionary<string, EntitySchema> LoadSchemas()
		{
			var schemas = new Dictionary<string, EntitySchema>();
			var references = new List<string[]>();
			using (var executor = _userConnection.EnsureDBConnection())
			{
				var sql = "SELECT c.table_name, c.column_name, c.data_type, c.is_nullable, " +
					"(SELECT rf.relname FROM pg_constraint co JOIN pg_class cl ON cl.oid = co.conrelid " +
					"JOIN pg_class rf ON rf.oid = co.confrelid JOIN pg_attribute a ON a.attrelid = co.conrelid AND a.attnum = co.conkey[1] " +
					"WHERE co.contype = 'f' AND cl.relname = c.table_name AND a.attname = c.column_name LIMIT 1) " +
					"FROM information_schema.columns c JOIN information_schema.tables t ON t.table_name = c.table_name AND t.table_schema = c.table_schema " +
					"WHERE c.table_schema = 'public' AND t.table_type = 'BASE TABLE' ORDER BY c.table_name, c.ordinal_position";
				using (var command = new NpgsqlCommand(sql, executor.Connection))
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var tableName = reader.GetString(0);
						if (!schemas.TryGetValue(tableName, out var schema))
						{
							schemas[tableName] = schema = new EntitySchema(tableName);
						}
						var column = new EntitySchemaColumn
						{
							Name = reader.GetString(1),
							Caption = reader.GetString(1),
							ValueType = GetValueType(reader.GetString(2)),
							IsDBRequirement = reader.GetString(3) == "NO"
						};
						schema.Columns.Add(column);
						if (!reader.IsDBNull(4))
						{
							references.Add(new[] { tableName, column.Name, reader.GetString(4) });
						}
					}
				}
			}
			foreach (var reference in references)
			{
				schemas[reference[0]].Columns.First(c => c.Name == reference[1]).ReferenceSchema = schemas[reference[2]];
			}
			return schemas;
		}

		private static Type GetValueType(string dataType)
		{
			switch (dataType)
			{
				case "uuid": return typeof(Guid);
				case "integer": return typeof(int);
				case "numeric": return typeof(decimal);
				case "text": return typeof(string);
				case "boolean": return typeof(bool);
				case "timestamp without time zone": return typeof(DateTime);
				default: return typeof(object);
			}
		}
	}

	public class EntitySchemaManagerItem
	{
		public EntitySchema SafeInstance { get; set; }
	}

	public class EntitySchema
	{
		public EntitySchema(string name)
		{
			Name = name;
			Caption = name;
		}

		public string Name { get; }

		public string Caption { get; set; }

		public List<EntitySchemaColumn> Columns { get; } = new List<EntitySchemaColumn>();

		/// <summary>
		/// The stub takes the columns named Id and Name, or null when a table lacks them, rather
		/// than the primary columns declared in the platform's schema metadata.
		/// </summary>
		public EntitySchemaColumn PrimaryColumn => Columns.FirstOrDefault(c => c.Name == "Id");

		public EntitySchemaColumn PrimaryDisplayColumn => Columns.FirstOrDefault(c => c.Name == "Name");

		/// <summary>
		/// Every schema reports Table in this stub.
		/// </summary>
		public EntitySchemaKind Kind => EntitySchemaKind.Table;

		/// <summary>Raised by an entity's handler methods (OnSaving, OnInserted...) with the method's name.</summary>
		public event Action<Entity, string> EntityEvent;

		internal void RaiseEntityEvent(Entity entity, string name)
		{
			EntityEvent?.Invoke(entity, name);
		}

		public Entity CreateEntity(UserConnection userConnection)
		{
			return new Entity(userConnection, this) { ChangeType = EntityChangeType.Inserted };
		}
	}

	public class EntitySchemaColumn
	{
		public string Name { get; set; }

		public string Caption { get; set; }

		public Type ValueType { get; set; }

		public EntitySchema ReferenceSchema { get; set; }

		public bool IsDBRequirement { get; set; }
	}

	public class EntityColumnValueCollection : Dictionary<string, object>
	{
	}

	public class EntityBeforeEventArgs : EventArgs
	{
	}

	public class EntityAfterEventArgs : EventArgs
	{
		public Guid PrimaryColumnValue { get; set; }

		public EntityColumnValueCollection ModifiedColumnValues { get; set; }
	}

	public class Entity
	{
		private readonly UserConnection _userConnection;
		private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
		private readonly HashSet<string> _changed = new HashSet<string>();

		public Entity(UserConnection userConnection, EntitySchema schema)
		{
			_userConnection = userConnection;
			Schema = schema;
		}

		public EntitySchema Schema { get; }

		public string SchemaName => Schema.Name;

		public bool UseAdminRights { get; set; }

		public bool UseDefRights { get; set; }

		public EntityChangeType ChangeType { get; set; }

		public StoringObjectState StoringState { get; set; }

		public Guid PrimaryColumnValue => (Guid)GetColumnValue(Schema.PrimaryColumn.Name);

		public object GetColumnValue(string name)
		{
			return _values.TryGetValue(name, out var value) ? value : null;
		}

		public object GetColumnValue(EntitySchemaColumn column)
		{
			return GetColumnValue(column.Name);
		}

		internal void LoadColumnValue(string name, object value)
		{
			_values[name] = value is DBNull ? null : value;
		}

		public void SetColumnValue(string name, object value)
		{
			var column = Schema.Columns.FirstOrDefault(c => c.Name == name);
			_values[name] = value == null && column?.ValueType == typeof(string) ? "" : value;
			_changed.Add(name);
			StoringState = StoringObjectState.Changed;
			if (ChangeType == EntityChangeType.None)
			{
				ChangeType = EntityChangeType.Updated;
			}
		}

		public void SetColumnValue(EntitySchemaColumn column, object value)
		{
			SetColumnValue(column.Name, value);
		}

		/// <summary>Columns left unset take the database's defaults.</summary>
		public void SetDefColumnValues()
		{
		}

		public void ResetOldColumnValues()
		{
			_changed.Clear();
		}

		public void UpdateRecordRightsPosition(Guid primaryColumnValue)
		{
		}

		public Insert CreateInsert(bool useAdminRights)
		{
			var insert = new Insert(_userConnection).Into(SchemaName);
			foreach (var name in _changed)
			{
				insert.Set(name, Column.Parameter(_values[name]));
			}
			return insert;
		}

		public Update CreateUpdate(bool useAdminRights)
		{
			var update = new Update(_userConnection, SchemaName);
			foreach (var name in _changed)
			{
				update.Set(name, Column.Parameter(_values[name]));
			}
			return (Update)update.Where(Schema.PrimaryColumn.Name).IsEqual(Column.Parameter(PrimaryColumnValue));
		}

		/// <summary>
		/// Only a DELETE by primary key runs here. Unlike the platform's Entity.Delete, no deleting
		/// or deleted event handlers fire and no rights are checked.
		/// </summary>
		public bool Delete()
		{
			ChangeType = EntityChangeType.Deleted;
			return new Delete(_userConnection).From(SchemaName)
				.Where(Schema.PrimaryColumn.Name).IsEqual(Column.Parameter(PrimaryColumnValue)).Execute() > 0;
		}

		protected virtual void OnSaving(EntityBeforeEventArgs e)
		{
			Schema.RaiseEntityEvent(this, "OnSaving");
		}

		protected virtual void OnInserting(EntityBeforeEventArgs e)
		{
			Schema.RaiseEntityEvent(this, "OnInserting");
		}

		protected virtual void OnInserted(EntityAfterEventArgs e)
		{
			Schema.RaiseEntityEvent(this, "OnInserted");
		}

		protected virtual void OnUpdating(EntityBeforeEventArgs e)
		{
			Schema.RaiseEntityEvent(this, "OnUpdating");
		}

		protected virtual void OnUpdated(EntityAfterEventArgs e)
		{
			Schema.RaiseEntityEvent(this, "OnUpdated");
		}

		protected virtual void OnSaved(EntityAfterEventArgs e)
		{
			Schema.RaiseEntityEvent(this, "OnSaved");
		}
	}

	public class EntityCollection : List<Entity>
	{
	}

	public class EntitySchemaQueryColumn
	{
		public string Name { get; set; }
	}

	public interface IEntitySchemaQueryFilterItem
	{
		string Render(EntitySchemaQuery query, List<object> args);
	}

	public class EntitySchemaQueryFilter : IEntitySchemaQueryFilterItem
	{
		public FilterComparisonType ComparisonType { get; set; }

		public string ColumnPath { get; set; }

		public object Value { get; set; }

		public string Render(EntitySchemaQuery query, List<object> args)
		{
			var column = query.GetColumnSql(ColumnPath);
			switch (ComparisonType)
			{
				case FilterComparisonType.IsNull:
					return column + " IS NULL";
				case FilterComparisonType.IsNotNull:
					return column + " IS NOT NULL";
			}
			var parameter = Column.Parameter(Value).Render(args);
			switch (ComparisonType)
			{
				case FilterComparisonType.NotEqual: return column + " <> " + parameter;
				case FilterComparisonType.Less: return column + " < " + parameter;
				case FilterComparisonType.LessOrEqual: return column + " <= " + parameter;
				case FilterComparisonType.Greater: return column + " > " + parameter;
				case FilterComparisonType.GreaterOrEqual: return column + " >= " + parameter;
				case FilterComparisonType.Contain: return column + " LIKE '%' || " + parameter + " || '%'";
				case FilterComparisonType.NotContain: return column + " NOT LIKE '%' || " + parameter + " || '%'";
				default: return column + " = " + parameter;
			}
		}
	}

	public class EntitySchemaQueryFilterCollection : List<IEntitySchemaQueryFilterItem>, IEntitySchemaQueryFilterItem
	{
		public EntitySchemaQueryFilterCollection(EntitySchemaQuery parentQuery)
		{
			ParentQuery = parentQuery;
		}

		public EntitySchemaQuery ParentQuery { get; }

		public LogicalOperationStrict LogicalOperation { get; set; }

		public string Render(EntitySchemaQuery query, List<object> args)
		{
			if (Count == 0)
			{
				return "TRUE";
			}
			var separator = LogicalOperation == LogicalOperationStrict.And ? " AND " : " OR ";
			return "(" + string.Join(separator, this.Select(f => f.Render(query, args))) + ")";
		}
	}

	public class EntitySchemaQuery
	{
		private readonly EntitySchema _schema;
		private readonly List<EntitySchemaQueryColumn> _columns = new List<EntitySchemaQueryColumn>();
		private readonly Dictionary<string, string> _joins = new Dictionary<string, string>();

		public EntitySchemaQuery(EntitySchema schema)
		{
			_schema = schema;
			Filters = new EntitySchemaQueryFilterCollection(this);
		}

		public bool UseAdminRights { get; set; }

		public int ChunkSize { get; set; }

		public EntitySchemaQueryFilterCollection Filters { get; }

		public EntitySchemaQueryColumn AddColumn(string path)
		{
			var column = _columns.FirstOrDefault(c => c.Name == path);
			if (column == null)
			{
				_columns.Add(column = new EntitySchemaQueryColumn { Name = path });
			}
			return column;
		}

		/// <summary>
		/// skipSystemColumns is ignored, so system columns are always added, unlike in the
		/// platform.
		/// </summary>
		public void AddAllSchemaColumns(bool skipSystemColumns = false)
		{
			foreach (var column in _schema.Columns)
			{
				AddColumn(column.Name);
			}
		}

		public IEntitySchemaQueryFilterItem CreateFilterWithParameters(FilterComparisonType comparisonType,
			string columnPath, object value)
		{
			return new EntitySchemaQueryFilter { ComparisonType = comparisonType, ColumnPath = columnPath, Value = value };
		}

		/// <summary>A column path such as "AccountId.Name" goes through a left join on the lookup.</summary>
		internal string GetColumnSql(string path)
		{
			var parts = path.Split('.');
			var alias = "t";
			var schema = _schema;
			for (int i = 0; i < parts.Length - 1; i++)
			{
				var lookup = schema.Columns.First(c => c.Name == parts[i]);
				var key = string.Join(".", parts.Take(i + 1));
				var joinAlias = "j" + key.Replace(".", "_");
				if (!_joins.ContainsKey(key))
				{
					_joins[key] = " LEFT JOIN " + QueryColumnExpression.Quote(lookup.ReferenceSchema.Name) + " AS " +
						QueryColumnExpression.Quote(joinAlias) + " ON " + QueryColumnExpression.Quote(joinAlias, "Id") + " = " +
						QueryColumnExpression.Quote(alias, parts[i]);
				}
				alias = joinAlias;
				schema = lookup.ReferenceSchema;
			}
			return QueryColumnExpression.Quote(alias, parts.Last());
		}

		public EntityCollection GetEntityCollection(UserConnection userConnection)
		{
			return Load(userConnection, null);
		}

		public Entity GetEntity(UserConnection userConnection, object primaryColumnValue)
		{
			return Load(userConnection, primaryColumnValue).FirstOrDefault();
		}

		private EntityCollection Load(UserConnection userConnection, object primaryColumnValue)
		{
			var args = new List<object>();
			_joins.Clear();
			var columns = string.Join(", ", _columns.Select(c => GetColumnSql(c.Name)));
			var where = Filters.Render(this, args);
			if (primaryColumnValue != null)
			{
				where += " AND " + QueryColumnExpression.Quote("t", _schema.PrimaryColumn.Name) + " = " + Column.Parameter(primaryColumnValue).Render(args);
			}
			var sql = "SELECT " + columns + " FROM " + QueryColumnExpression.Quote(_schema.Name) + " AS \"t\"" +
				string.Concat(_joins.Values) + " WHERE " + where + (ChunkSize > 0 ? " LIMIT " + ChunkSize : "");
			var result = new EntityCollection();
			using (var executor = userConnection.EnsureDBConnection())
			using (var command = Query.CreateCommand(executor.Connection, sql, args))
			{
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						var entity = new Entity(userConnection, _schema);
						for (int i = 0; i < _columns.Count; i++)
						{
							entity.LoadColumnValue(_columns[i].Name, reader.GetValue(i));
						}
						result.Add(entity);
					}
				}
			}
			return result;
		}
	}
}
