/*
 * Connects the integration core to the CRM platform's entity layer as both a data source and a
 * data target. Extract turns a core query into an EntitySchemaQuery by translating its columns and
 * nested filter groups, then copies each fetched row into a core entity. Insert, Update and Delete
 * each write one record, located by the first key column. Inserts and updates go through entity
 * objects, and a delete without signals runs a plain SQL delete. Rights upkeep and the optional
 * event handlers are handed to one CallEntityHandlersService, created with the logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BPMSoft.Core.Entities;
using BPMSoft.Core.DB;
using Integration.Core;
using Integration.BpmCrm.Metadata;
using Column = Integration.BpmCrm.Metadata.Column;
using Entity = BPMSoft.Core.Entities.Entity;
using EntitySchemaQueryColumn = BPMSoft.Core.Entities.EntitySchemaQueryColumn;
using Schema = Integration.BpmCrm.Metadata.Schema;

namespace Integration.BpmCrm
{
	public class BpmSystem : ISource, ITarget
	{
		private readonly BPMSoft.Core.UserConnection _userConnection;

		private readonly CallEntityHandlersService _callEntityHandlersService;

		public BpmSystem(BPMSoft.Core.UserConnection userConnection, ILogger logger)
		{
			_userConnection = userConnection;
			// One handler service serves each instance, and Insert and Update reuse it for rights
			// and handler calls.
			_callEntityHandlersService = new CallEntityHandlersService(logger);
		}

		public bool IsLocal => true;

		public string Name => "bpm'online";

		public string DisplayName => Name;

		public IData Extract(IQuery query)
		{
			// The query schema must be this project's Schema wrapper, or the cast throws
			// InvalidCastException. Admin rights are turned off, and the chunk size comes from the
			// connection's MaxEntityRowCount.
			var esq = new EntitySchemaQuery(((Schema)query.Schema).EntitySchema)
			{
				UseAdminRights = false,
				ChunkSize = _userConnection.AppConnection.MaxEntityRowCount
			};

			// Columns are added before filters and kept in a map, so each fetched row is read back
			// through the exact ESQ column, whose Name can differ from the core column name for
			// lookups.
			IDictionary<IColumn, EntitySchemaQueryColumn> columnsDictionary = AddColumns(esq, query.Columns);
			ApplyFilters(esq.Filters, query.Filters);
			EntityCollection esqData = esq.GetEntityCollection(_userConnection);
			// 1024 is only an initial list capacity; more rows simply grow the list.
			var data = new Core.Data(query.Schema)
			{
				Entities = new List<IEntity>(1024)
			};

			foreach (Entity entity in esqData)
			{
				var newEntity = new Core.Entity(query.Schema);
				foreach (KeyValuePair<IColumn, EntitySchemaQueryColumn> column in columnsDictionary)
				{
					IColumn entityColumn = column.Key;
					var entry = column.Value;
					// The value is read by the ESQ column's Name, not the core column name, so a
					// lookup column yields the referenced record's primary key.
					object value = entity.GetColumnValue(entry.Name);
					newEntity.Set(entityColumn, value);
				}

				data.Entities.Add(newEntity);
			}

			return data;
		}

		public void Delete(IEntity entity, IList<IColumn> keyColumns, bool useSignal)
		{
			// Only the first key column is used; an empty keyColumns list makes First throw
			// InvalidOperationException.
			IColumn idColumn = keyColumns.First();
			object entityId = entity.Get(idColumn);
			// With signals, the record is loaded and deleted through the entity object. A null
			// result from GetEntity ends the call without deleting anything.
			if (useSignal)
			{
				var esq = new EntitySchemaQuery(((Schema)entity.Schema).EntitySchema)
				{
					UseAdminRights = false
				};
				esq.AddAllSchemaColumns(true);
				esq.AddColumn("ModifiedOn");
				Entity esqEntity = esq.GetEntity(_userConnection, entityId);
				if (esqEntity == null)
					return;
				esqEntity.UseAdminRights = false;
				esqEntity.Delete();
			}
			else
			{
				// Without signals, a plain SQL DELETE runs on the table named after the schema,
				// with the id passed as a parameter, and no entity object is involved.
				var delete = (BPMSoft.Core.DB.Query)new Delete(_userConnection).From(entity.Schema.Name);
				var where = delete.Where(idColumn.Name).IsEqual(BPMSoft.Core.DB.Column.Parameter(entityId));
				where.Execute();
			}
		}

		private void ApplyFilters(EntitySchemaQueryFilterCollection esqFilters, FilterCollection queryFilters)
		{
			if (queryFilters != null)
			{
				// Only And maps to And; any other logical operation becomes Or.
				esqFilters.LogicalOperation = queryFilters.LogicalOperation == LogicalOperation.And
					? BPMSoft.Common.LogicalOperationStrict.And
					: BPMSoft.Common.LogicalOperationStrict.Or;
				foreach (IQueryFilterItem filterItem in queryFilters.Filters)
				{
					// Groups recurse: a new collection on the same parent query is filled first
					// and then added, so the nesting of the core filter tree is kept.
					if (filterItem.IsGroup)
					{
						var nestedFilters = (FilterCollection)filterItem;
						var nestedEsqFilters = new EntitySchemaQueryFilterCollection(esqFilters.ParentQuery);
						ApplyFilters(nestedEsqFilters, nestedFilters);
						esqFilters.Add(nestedEsqFilters);
					}
					else
					{
						var queryFilter = (Integration.Core.QueryFilter)filterItem;
						ApplyFilter(esqFilters, queryFilter);
					}
				}
			}
		}

		private void ApplyFilter(EntitySchemaQueryFilterCollection esqFilters, Integration.Core.QueryFilter filter)
		{
			FilterComparisonType filterComparisonType =
				ComparisonTypeConverter.GetEsqFilterComparisonType(filter.ComparisonType);
			// The filter value goes in as a query parameter, and the column is addressed by the
			// core column's plain Name.
			IEntitySchemaQueryFilterItem esqFilter =
				esqFilters.ParentQuery.CreateFilterWithParameters(filterComparisonType, filter.Column.Name, filter.Value);
			esqFilters.Add(esqFilter);
		}

		/// <summary>
		/// Lookup columns are queried by path. For example, a column named Account whose reference
		/// schema has primary column Id becomes Account.Id. A column already in the dictionary
		/// would make Add throw.
		/// </summary>
		private IDictionary<IColumn, EntitySchemaQueryColumn> AddColumns(
			EntitySchemaQuery esq,
			ISet<IColumn> columns)
		{
			var columnsDictionary = new Dictionary<IColumn, EntitySchemaQueryColumn>();
			foreach (IColumn column in columns)
			{
				string name = column.Name;
				if (column.ReferenceSchema != null)
				{
					name += "." + column.ReferenceSchema.PrimaryColumn.Name;
				}
				columnsDictionary.Add(column, esq.AddColumn(name));
			}

			return columnsDictionary;
		}

		public string Insert(IEntity entity, IList<IColumn> keyColumns, bool useSignals = false)
		{
			IColumn idColumn = keyColumns.First();
			// A fresh Guid is written into the caller's entity before the fields are copied, so
			// the inserted row and the returned string both carry it, and any id the caller set is
			// replaced.
			var entryId = Guid.NewGuid();
			entity.Set(idColumn, entryId);
			EntitySchema esqSchema = ((Schema)entity.Schema).EntitySchema;
			Entity esqEntity = esqSchema.CreateEntity(_userConnection);
			esqEntity.UseAdminRights = false;
			// Defaults are applied first, so every field copied below overrides them; fields the
			// entity lacks keep their defaults.
			esqEntity.SetDefColumnValues();
			foreach (KeyValuePair<IColumn, object> field in entity)
			{
				// Every key must be this project's Column wrapper, which supplies the
				// EntitySchemaColumn.
				var column = (Column)field.Key;
				esqEntity.SetColumnValue(column.EntitySchemaColumn, field.Value);
			}
			esqEntity.CreateInsert(false).Execute();
			// Default rights are set right after the insert executes, whatever useSignals is.
			_callEntityHandlersService.SetRights(esqEntity);
			if (useSignals)
			{
				_callEntityHandlersService.CallHandlers(esqEntity);
			}
			return entryId.ToString();
		}

		public void Update(IEntity entity, IList<IColumn> keyColumns, bool useSignals = false)
		{
			IColumn idColumn = keyColumns.First();
			object entityId = entity.Get(idColumn);
			var esq = new EntitySchemaQuery(((Schema)entity.Schema).EntitySchema)
			{
				UseAdminRights = false,
			};
			// The stored row is loaded with all columns plus ModifiedOn, so each incoming value
			// can be compared with the current one.
			esq.AddAllSchemaColumns(true);
			esq.AddColumn("ModifiedOn");
			Entity esqEntity = esq.GetEntity(_userConnection, entityId);
			esqEntity.UseAdminRights = false;
			foreach (KeyValuePair<IColumn, object> field in entity)
			{
				var column = (Column)field.Key;
				// The key column is matched by name and never rewritten.
				if (column.Name != idColumn.Name)
				{
					object fieldValue = esqEntity.GetColumnValue(column.EntitySchemaColumn);
					// Equals compares boxed objects, so an int 5 and a long 5 count as different
					// and the new value is written.
					if (!Equals(field.Value, fieldValue))
					{
						esqEntity.SetColumnValue(column.EntitySchemaColumn, field.Value);
					}
				}
			}
			// ModifiedOn is set to the local DateTime.Now on every call, whether or not any field
			// differed.
			esqEntity.SetColumnValue("ModifiedOn", DateTime.Now);
			// Changes are saved before rights are synchronized and before the optional handlers
			// run, and the handlers may save again.
			_callEntityHandlersService.UpdateEntity(esqEntity);
			_callEntityHandlersService.UpdateRights(esqEntity);
			if (useSignals)
			{
				_callEntityHandlersService.CallHandlers(esqEntity);
			}
		}

		public void CallFunction(IEntity entity, IList<IColumn> keyColumns, Core.Function function)
		{
		}

		public void Commit()
		{
		}

		public void Prepare(ISchema schema)
		{
			// Runs the stored procedure tsp_CreateDeleteConnectorHistoryTrigger with the schema
			// name as SchemaTableName, using the database engine's system package name.
			var deleteHistoryTriggerProcedure =
				(StoredProcedure)new StoredProcedure(_userConnection, "tsp_CreateDeleteConnectorHistoryTrigger")
					.WithParameter("SchemaTableName", schema.Name);
			deleteHistoryTriggerProcedure.PackageName = _userConnection.DBEngine.SystemPackageName;
			deleteHistoryTriggerProcedure.Execute();
		}
	}
}
