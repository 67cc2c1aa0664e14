/*
 * Reads and writes records of platform entity schemas, acting as both data source and target over
 * one user connection. Extract turns a core query into an EntitySchemaQuery with its columns and
 * nested filter groups, then copies each returned row into core entities. Insert, Update and
 * Delete pick, by their signal flag, either entity-level Save or Delete calls or direct insert,
 * update or Delete statements. Prepare installs a per-table delete trigger, while CallFunction and
 * Commit do nothing.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Integration.Core;
using Integration.BpmOnline.Metadata;
using Terrasoft.Core;
using Terrasoft.Core.DB;
using Terrasoft.Core.Entities;
using Column = Terrasoft.Core.DB.Column;
using EntitySchema = Terrasoft.Core.Entities.EntitySchema;
using Query = Terrasoft.Core.DB.Query;
using QueryColumn = Terrasoft.Core.DB.QueryColumn;
using Schema = Integration.BpmOnline.Metadata.Schema;

namespace Integration.BpmOnline
{
	/// <summary>
	/// источник и приёмник данных для bpmonline.
	/// Позволяет синхронизировать справочники
	/// </summary>
	public class BpmSystem : ISource, ITarget
	{
		/// <summary>
		/// Every query, entity and SQL statement in this class runs on this connection, set once by
		/// the constructor.
		/// </summary>
		private readonly UserConnection _userConnection;

		public BpmSystem(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		public bool IsLocal => true;

		public string Name => "bpm'online";

		public string DisplayName => Name;

		/// <summary>
		/// Извлекает данные из схемы.
		/// </summary>
		/// <param name="query">Запрос к схеме.</param>
		/// <returns>Извлечённые из схемы данные.</returns>
		public IData Extract(IQuery query)
		{
			// Admin rights are turned off, so the query runs with the connection user's rights.
			var esq = new EntitySchemaQuery(((Schema)query.Schema).EntitySchema) { UseAdminRights = false };
			// The column map is kept so each row is read back by the added query column's name,
			// which for lookups is the ".Id" path.
			var queryColumns = AddColumns(esq, query.Columns);
			ApplyFilters(esq.Filters, query.Filters);
			var entityCollection = esq.GetEntityCollection(_userConnection);
			// The 1024 only presizes the list; it sets no limit on rows.
			var result = new Core.Data(query.Schema) { Entities = new List<IEntity>(1024) };
			foreach (var esqEntity in entityCollection)
			{
				var entity = new Core.Entity(query.Schema);
				foreach (var columnPair in queryColumns)
				{
					var column = columnPair.Key;
					var value = esqEntity.GetColumnValue(columnPair.Value.Name);
					entity.Set(column, value);
				}
				result.Entities.Add(entity);
			}
			return result;
		}

		public void Delete(IEntity entity, IList<IColumn> keyColumns, bool useSignal)
		{
			// Only the first key column identifies the record; any further key columns are
			// ignored.
			var keyColumn = keyColumns[0];
			var keyValue = entity.Get(keyColumn);
			// With a signal, the record is loaded with all columns and deleted as an entity;
			// otherwise a Delete statement on the table named after the schema removes rows by key
			// directly.
			if (useSignal)
			{
				var schema = (Schema)entity.Schema;
				var esq = new EntitySchemaQuery(schema.EntitySchema) { UseAdminRights = false };
				esq.AddAllSchemaColumns(true);
				esq.AddColumn("ModifiedOn"); // Для возможности конвейера изменений обратиться к полю.
				var esqEntry = esq.GetEntity(_userConnection, keyValue);
				// A key with no matching record is a silent no-op.
				if (esqEntry == null)
					return;
				esqEntry.UseAdminRights = false;
				esqEntry.Delete();
			}
			else
			{
				var delete = new Delete(_userConnection).From(entity.Schema.Name)
					.Where(keyColumn.Name).IsEqual(Column.Parameter(keyValue));
				delete.Execute();
			}
		}

		private void ApplyFilters(EntitySchemaQueryFilterCollection esqFilters, FilterCollection queryFilters)
		{
			// Null filters leave the query unfiltered.
			if (queryFilters == null) return;
			// Any operation other than And becomes Or.
			esqFilters.LogicalOperation = queryFilters.LogicalOperation == LogicalOperation.And
				? Terrasoft.Common.LogicalOperationStrict.And
				: Terrasoft.Common.LogicalOperationStrict.Or;
			foreach (var filterItem in queryFilters.Filters)
			{
				// A group recurses into a fresh collection on the same parent query, which is then
				// added as one item, so A And (B Or C) keeps its nesting.
				if (filterItem.IsGroup)
				{
					var filterGroup = (FilterCollection)filterItem;
					var esqFilterGroup = new EntitySchemaQueryFilterCollection(esqFilters.ParentQuery);
					ApplyFilters(esqFilterGroup, filterGroup);
					esqFilters.Add(esqFilterGroup);
				}
				else
				{
					var filter = (QueryFilter)filterItem;
					ApplyFilter(esqFilters, filter);
				}
			}
		}

		private void ApplyFilter(EntitySchemaQueryFilterCollection esqFilters, QueryFilter filter)
		{
			// Comparison types the converter does not know become Equal.
			var filterComparisonType = ComparisonTypeConverter.GetEsqFilterComparisonType(filter.ComparisonType);
			IEntitySchemaQueryFilterItem filterItem = esqFilters.ParentQuery.CreateFilterWithParameters(
				filterComparisonType, filter.Column.Name, new object[] { filter.Value });
			esqFilters.Add(filterItem);
		}

		private IDictionary<IColumn, EntitySchemaQueryColumn> AddColumns(EntitySchemaQuery esq,
			ISet<IColumn> columns)
		{
			var queryColumns = new Dictionary<IColumn, EntitySchemaQueryColumn>();
			foreach (var column in columns)
			{
				var columnName = column.Name;
				// Lookup columns get a ".Id" suffix, so "Owner" is queried as "Owner.Id".
				if (column.ReferenceSchema != null)
				{
					//Строку добавили, чтобы сработала логика определения типа поля как Guid.
					columnName += ".Id";
				}
				queryColumns.Add(column, esq.AddColumn(columnName));
			}
			return queryColumns;
		}

		/// <summary>
		/// Вставляет в схему данных новую запись.
		/// </summary>
		/// <param name="entity">Новая запись.</param>
		/// <param name="keyColumns">Колонки, использующиеся как ключ.</param>
		/// <param name="useSignals">Признак использования сигнала</param>
		/// <returns>Значение ключа новой записи.</returns>
		public string Insert(IEntity entity, IList<IColumn> keyColumns, bool useSignals = false)
		{
			var keyColumn = keyColumns[0];
			// A new Guid always becomes the key, replacing any value the entity held, and is
			// returned as text.
			var id = Guid.NewGuid();
			entity.Set(keyColumn, id);
			var esqEntity = ((Schema)entity.Schema).EntitySchema.CreateEntity(_userConnection);
			esqEntity.UseAdminRights = false;
			// Defaults are set first, then every entity column, the new key included, overwrites
			// them.
			esqEntity.SetDefColumnValues();
			foreach (var kvp in entity)
			{
				// Each entity key is expected to be a metadata column that carries its schema
				// column.
				var column = (Metadata.Column)kvp.Key;
				esqEntity.SetColumnValue(column.EntitySchemaColumn, kvp.Value);
			}
			if (useSignals)
			{
				esqEntity.Save(false, false);
			}
			else
			{
				esqEntity.InsertToDB(false, false);
			}
			return id.ToString();
		}

		/// <summary>
		/// Записывает данные из записи в существующую запись.
		/// </summary>
		/// <param name="entity">Запись с данными.</param>
		/// <param name="keyColumns">Колонки, использующиеся как ключ.</param>
		/// <param name="useSignals">Признак использования сигнала</param>
		public void Update(IEntity entity, IList<IColumn> keyColumns, bool useSignals = false)
		{
			var keyColumn = keyColumns[0];
			var keyValue = entity.Get(keyColumn);
			var esq = new EntitySchemaQuery(((Schema)entity.Schema).EntitySchema) { UseAdminRights = false };
			esq.AddAllSchemaColumns(true);
			esq.AddColumn("ModifiedOn"); // Для возможности конвейера изменений обратиться к полю.
			var esqEntry = esq.GetEntity(_userConnection, keyValue);
			esqEntry.UseAdminRights = false;
			foreach (var kvp in entity)
			{
				var column = (Metadata.Column)kvp.Key;
				// The key column is skipped, so the record's identity is never rewritten.
				if (column.Name == keyColumn.Name)
				{
					continue;
				}
				object currentValue = esqEntry.GetColumnValue(column.EntitySchemaColumn);
				// Only changed values are set; object.Equals treats two nulls as equal.
				if (!object.Equals(kvp.Value, currentValue))
				{
					esqEntry.SetColumnValue(column.EntitySchemaColumn, kvp.Value);
				}
			}
			if (useSignals)
			{
				esqEntry.Save(false, false);
			}
			else
			{
				// The direct path stamps ModifiedOn with local time itself, which the ModifiedOn
				// column loaded above allows.
				esqEntry.SetColumnValue("ModifiedOn", DateTime.Now);
				esqEntry.UpdateInDB(false);
			}
		}

		/// <summary>
		/// Выполняет действия с данными из записи.
		/// </summary>
		/// <param name="entity">Запись с данными.</param>
		/// <param name="keyColumns">Колонки, использующиеся как ключ.</param>
		/// <param name="function">Действия с данными.</param>
		public void CallFunction(IEntity entity, IList<IColumn> keyColumns, Function function)
		{
		}

		/// <summary>
		/// Фиксирует вставку, изменение и удаление записей.
		/// </summary>
		public void Commit()
		{
		}

		/// <summary>
		/// Runs only for names made of letters, digits and underscores that do not start with a
		/// digit: "Contact" passes, while "My Table" or an empty name returns without running SQL,
		/// since the name is written into the SQL text.
		/// </summary>
		public void Prepare(Core.ISchema schema)
		{
			if (string.IsNullOrEmpty(schema.Name) || !Regex.IsMatch(schema.Name, "^[A-Za-z_][A-Za-z0-9_]*$"))
			{
				return;
			}
			// The trigger name is the schema name plus "_DeleteFromHistory" and is created only if
			// absent, so repeated calls add nothing; on delete it removes history rows whose
			// LocalId, cast to uniqueidentifier, equals a deleted Id.
			var sql = $@"if not exists(select * from sys.triggers where name = '{(schema.Name + "_DeleteFromHistory")}')
                  begin
                    exec('create trigger {schema.Name + "_DeleteFromHistory"} on [{schema.Name}] for delete as delete from ValmevioSyncHistory where CAST(LocalId as uniqueidentifier) in (select Id from deleted)');
                  end";
			var query = new CustomQuery(_userConnection, sql);
			query.Execute();
		}
	}
}
