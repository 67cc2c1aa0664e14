/*
 * Runs a data sync between the BPM system and a 1C system, driven by a stored sync setting. Run
 * and RunByEntity each read that setting and validate it. They then turn every active sync object
 * into IntegrationConfig objects and hand the list to Core.IntegrationRunner. Building configs
 * resolves each object's source and target schemas, key columns, mappings, rules and filters from
 * the BPM metadata and from 1C metadata loaded over HTTP. Validation failures come back as a
 * failed RunResult without logging, while other exceptions are logged and returned with their
 * stack trace.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using BPMSoft.Common;
using BPMSoft.Core.DB;
using BPMSoft.Core.Entities;
using Integration._1C;
using Integration._1C.Metadata;
using Integration.BpmCrm.Metadata;
using Integration.BpmCrm.Settings;
using Integration.BpmCrm.Settings.Filters;
using Integration.Core;
using Integration.Odata;
using Column = BPMSoft.Core.DB.Column;
using Schema = Integration.BpmCrm.Metadata.Schema;
using System.Collections.Generic;
using System.Linq;
using BPMSoft.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Integration.BpmCrm
{
	public class IntegrationRunner
	{
		/// <summary>
		/// Shared by every run started from this instance; used to create the setting storage, sync
		/// history, loggers, metadata and BPM system.
		/// </summary>
		private readonly UserConnection _userConnection;
		
		private readonly DbSyncSettingStorage _settingStorage;
		
		/// <summary>
		/// Used both to build the core runner and, in AddFilterByEntity, to map a BPM record id to
		/// its 1C id.
		/// </summary>
		private readonly SyncHistory _syncHistory;
		
		public IntegrationRunner(UserConnection userConnection)
		{
			_userConnection = userConnection;
			_settingStorage = new DbSyncSettingStorage(userConnection);
			_syncHistory = new SyncHistory(_userConnection);
		}
		
		/// <summary>
		/// Full run of one setting: logs are cleared first, then settings are read, validated and
		/// expanded into configs, and the core runner is started. A ValidationException returns its
		/// message only. Any other exception is logged and the setting's status is written back to
		/// NotRunning, so it does not stay marked as running after a crash.
		/// </summary>
		public RunResult Run(Guid settingId, bool isAsync = true)
		{
			var logger = new Logger(_userConnection, settingId);
			var processEngine = new ProcessEngine(_userConnection, logger);
			try
			{
				logger.Clean();
				logger.LogInformation("Load settings");
				var settings = _settingStorage.Read(settingId);
				logger.LogInformation("Validate settings");
				ValidateSettings(settings);
				// Only active objects are validated here; ValidateSettings has already ensured at
				// least one of them exists.
				ValidateSyncObjects(settings.SyncObjects.Where(o => o.IsActive).ToList());
				var integrationConfigs = PrepareIntegrationConfigs(settings, logger);
				// The metrics handler is attached only on this path; RunByEntity runs without it.
				var runner = new Core.IntegrationRunner(logger, _syncHistory)
				{
					UpdateMetricsHandler = new UpdateMetricsHandler(settings, processEngine, _userConnection)
				};
				return runner.Run(integrationConfigs, isAsync);
			}
			catch (ValidationException ex)
			{
				return new Core.RunResult
				{
					IsSuccess = false,
					Message = ex.Message
				};
			}
			catch (Exception exception)
			{
				logger.LogError(exception.Message + " \nStackTrace" + exception.StackTrace);
				UpdateStatus(settingId, Constants.SyncStatus.NotRunning);
				return new Core.RunResult
				{
					IsSuccess = false,
					Message = exception.Message,
					StackTrace = exception.StackTrace
				};
			}
		}
		
		/// <summary>
		/// Syncs a single record: the setting is taken from the first sync object configured for
		/// the schema. Only objects that are active, used by section and bound to this schema are
		/// validated and built, and the run is always synchronous. Settings are read before the try
		/// block, so a failure in Read is not turned into a RunResult here.
		/// </summary>
		public RunResult RunByEntity(string schemaName, Guid entityId) 
		{
			var list = _settingStorage.GetSyncObjectsForEntity(schemaName);
			if (list.Count == 0)
				return new Core.RunResult { IsSuccess = false, Message = "Для объекта " + schemaName + " не настроена интеграция по разделу" };
			var settingId = list[0].SettingId;
			var settings = _settingStorage.Read(settingId);
			var logger = new Logger(_userConnection, settingId);
			try
			{
				ValidateSettings(settings);
				ValidateSyncObjects(settings.SyncObjects.Where(o => o.IsActive && o.UseBySection && o.BpmSchema == schemaName).ToList());
				var integrationConfigs = PrepareIntegrationEntityConfigs(settings, entityId, schemaName, logger);
				var runner = new Core.IntegrationRunner(logger, _syncHistory);
				return runner.Run(integrationConfigs, false);
			}
			catch (ValidationException ex)
			{
				return new Core.RunResult
				{
					IsSuccess = false,
					Message = ex.Message
				};
			}
			catch (Exception exception)
			{
				// Unlike Run, no status reset happens here, and the log is not cleared before the
				// run.
				logger.LogError(exception.Message + " \nStackTrace" + exception.StackTrace);
				return new Core.RunResult
				{
					IsSuccess = false,
					Message = exception.Message,
					StackTrace = exception.StackTrace
				};
			}
		}
		
		/// <summary>
		/// Writes the given status id into SyncStatusId of the Smr1cSyncSetting row whose Id is
		/// settingId; its only caller is Run's general exception handler.
		/// </summary>
		private void UpdateStatus(Guid settingId, Guid statusId)
		{
			var update = (Update)new Update(_userConnection, "Smr1cSyncSetting")
				.Set("SyncStatusId", Column.Parameter(statusId))
				.Where("Id").IsEqual(Column.Parameter(settingId));
			update.Execute();
		}
		
		#region Prepare Configs by Entity
		
		/// <summary>
		/// Builds configs for one record: it sets up the same 1C connection and metadata as
		/// PrepareIntegrationConfigs, but keeps only matching section objects, orders them by
		/// Priority from highest to lowest, and skips GraphUtils sorting, commit functions and
		/// registers.
		/// </summary>
		private IList<IntegrationConfig> PrepareIntegrationEntityConfigs(SyncSetting settings, Guid entityId, string schemaName,
			ILogger logger)
		{
			var bpmMetadataManager = new Metadata.Metadata(_userConnection.EntitySchemaManager);
			var uri = new Uri(settings.OneCConnection.Uri);
			var credential = new System.Net.NetworkCredential(settings.OneCConnection.Login, settings.OneCConnection.Password);
			IHttpClient httpClient = new HttpClient(uri, credential);
			IMetadata oneCMetadata = Integration._1C.Metadata.Metadata.Load(httpClient);
			var client = new Odata.Client(httpClient);
			var oneCSystem = new _1C.OneCSystem(settings.OneCConnection.Id.ToString(), client, logger);
			
			var bpmSystem = new BpmSystem(_userConnection, logger);
			IList<IntegrationConfig> configs = new List<IntegrationConfig>();
			var activeSyncObjects = settings.SyncObjects
				.Where(o => o.UseBySection && o.IsActive && o.BpmSchema == schemaName)
				.OrderByDescending(o => o.Priority)
				.ToArray();
			foreach (var syncObject in activeSyncObjects)
			{
				//создаем конфиги для данного объекта и его табличных частей (если есть)
				IList<IntegrationConfig> syncObjectAndTableParts = GetMainAndTablePartsConfigsForEntity(syncObject, oneCSystem, bpmSystem, oneCMetadata, bpmMetadataManager, entityId);
				configs.AddRange(syncObjectAndTableParts);
			}
			return configs;
		}
		
		/// <summary>
		/// Returns a one-element list holding the main config, with table parts nested inside it.
		/// The entity filter is then added to that main config, keyed on its first source key
		/// column.
		/// </summary>
		private IList<IntegrationConfig> GetMainAndTablePartsConfigsForEntity(SyncObject syncObject,
			_1C.OneCSystem oneCSystem, BpmSystem bpmSystem, IMetadata oneCMetadata, IMetadata bpmMetadata, Guid entityId)
		{
			var result = new List<IntegrationConfig>();
			var config = MakeConfig(syncObject, oneCSystem, bpmSystem, oneCMetadata, bpmMetadata);
			result.Add(config);
			//фильтр по записи создается до табличных частей, чтобы они получили его как фильтр родителя
			config.Filters = config.Filters ?? new FilterCollection();
			//добавляем конфигурации табличных частей (если есть)
			AddTableConfigs(config, syncObject, oneCSystem, bpmSystem, oneCMetadata, bpmMetadata);
			foreach (var cfg in result)
			{
				AddFilterByEntity(cfg, entityId, config.TargetSchema, config.SourceKeyColumns[0]);
				// Cleared so that the run is not limited to source-side records, whatever the sync
				// object's own setting says.
				cfg.IsOnlySourceRecords = false;
			}
			return result;
		}
		
		/// <summary>
		/// Adds an equality filter on filterColumn. When BPM is the source, the BPM record id is
		/// used as is. When 1C is the source, the sync history is asked for the 1C id paired with
		/// this record. If it finds none, the generic exception thrown here reaches RunByEntity's
		/// general handler. Guid.Parse throws a FormatException if the stored id is not a GUID.
		/// </summary>
		private void AddFilterByEntity(IntegrationConfig config, Guid entityId, ISchema targetSchema, IColumn filterColumn)
		{
			object searchedEntityId;
			if (config.Source.IsLocal) //если источник - бпм, то проставляем найденный id в фильтр конфига
			{
				searchedEntityId = entityId;
			}
			else //если 1С, то надо получить таргет id из таблицы синхронизации и проставить ее в фильтр конфига
			{
				var oneCId = _syncHistory.GetTargetId(entityId.ToString(), targetSchema, config.Target, config.Source);
				if (string.IsNullOrEmpty(oneCId))
				{
					throw new Exception("Данная запись не подходит под настройки интеграции данного объекта.\n\nОбратитесь к системному администратору.");
				}
				searchedEntityId = Guid.Parse(oneCId);
			}
			if (config.Filters == null)
			{
				config.Filters = new FilterCollection();
			}
			config.Filters.Add(new QueryFilter
			{
				ComparisonType = ComparisonType.Equal,
				Value = searchedEntityId,
				Column = filterColumn
			});
		}
		
		#endregion
		
		#region Prepare Configs
		
		/// <summary>
		/// Connects to 1C with the setting's Uri, login and password and loads its metadata over
		/// that HTTP client. It then builds configs for all active objects and returns them in the
		/// order given by GraphUtils.SortConfigs.
		/// </summary>
		private IList<IntegrationConfig> PrepareIntegrationConfigs(SyncSetting settings, ILogger logger)
		{
			var bpmMetadataManager = new Metadata.Metadata(_userConnection.EntitySchemaManager);
			var uri = new Uri(settings.OneCConnection.Uri);
			var credential = new System.Net.NetworkCredential(settings.OneCConnection.Login, settings.OneCConnection.Password);
			IHttpClient httpClient = new HttpClient(uri, credential);
			logger.LogInformation("Load 1C metadata");
			IMetadata oneCMetadata = Integration._1C.Metadata.Metadata.Load(httpClient);
			var client = new Odata.Client(httpClient);
			var oneCSystem = new _1C.OneCSystem(settings.OneCConnection.Id.ToString(), client, logger);
			
			var bpmSystem = new BpmSystem(_userConnection, logger);
			
			IList<IntegrationConfig> configs = MakeConfigs(settings.SyncObjects, oneCSystem, bpmSystem, oneCMetadata, bpmMetadataManager);
			IList<IntegrationConfig> sortedConfigs = GraphUtils.SortConfigs(configs);
			return sortedConfigs;
		}
		
		/// <summary>
		/// Produces a flat list per active object: first the main config with its commit function
		/// and nested table part configs, then one separate config for each active register.
		/// </summary>
		private IList<IntegrationConfig> MakeConfigs(IList<SyncObject> syncObjects, _1C.OneCSystem oneCSystem,
			BpmSystem bpmSystem, IMetadata oneCMetadata, IMetadata bpmMetadata)
		{
			const int initialCapacity = 4;
			var configs = new List<IntegrationConfig>(initialCapacity);
			var activeSyncObjects = syncObjects.Where(o => o.IsActive).ToList();
			IntegrationConfig config;
			foreach (var syncObject in activeSyncObjects)
			{
				config = MakeConfig(syncObject, oneCSystem, bpmSystem, oneCMetadata, bpmMetadata);
				AddCommitFunction(config, syncObject);
				configs.Add(config);
				AddTableConfigs(config, syncObject, oneCSystem, bpmSystem, oneCMetadata, bpmMetadata);
				AddRegisterConfigs(configs, syncObject, oneCSystem, bpmSystem, oneCMetadata, bpmMetadata);
			}
			return configs;
		}
		
		/// <summary>
		/// A commit function is set only for objects sent from BPM to 1C that have PostDocument
		/// enabled; the function is named "PostDocument".
		/// </summary>
		private void AddCommitFunction(IntegrationConfig config, SyncObject syncObject)
		{
			if (syncObject.Direction == Constants.Direction.BpmToOneC)
				if (syncObject.PostDocument)
					config.CommitFunction = new Core.Function{Name =  "PostDocument", DisplayName = "PostDocument"};
		}
		
		/// <summary>
		/// Table part configs go into config.TablePartConfigs, not the top-level list. That list is
		/// created only when at least one table part is active, so otherwise it keeps whatever
		/// MakeConfig left there.
		/// </summary>
		private void AddTableConfigs(IntegrationConfig config, SyncObject syncObject,
			_1C.OneCSystem oneCSystem, BpmSystem bpmSystem, IMetadata oneCMetadata, IMetadata bpmMetadata)
		{
			var activeTableParts = syncObject.TableParts.Where(o => o.IsActive).ToList();
			if (activeTableParts.Count > 0)
			{
				config.TablePartConfigs = new List<IIntegrationConfig>();
				foreach (var tableObject in activeTableParts)
				{
					var tableConfig = MakeConfig(tableObject, oneCSystem, bpmSystem, oneCMetadata, bpmMetadata);
					// This shares the parent's filter collection, which may be null when the
					// parent has no enabled filters.
					tableConfig.ParentFilters = config.Filters;
					AddTableParentLinkMapping(tableObject, tableConfig);
					config.TablePartConfigs.Add(tableConfig);
				}
			}
		}
		
		/// <summary>
		/// Each active register becomes a top-level config. When it is set to call a function, the
		/// function is looked up by name among the 1C source schema's functions. If no name
		/// matches, no function is set and no error is raised.
		/// </summary>
		private void AddRegisterConfigs(IList<IntegrationConfig> configs, SyncObject syncObject, _1C.OneCSystem oneCSystem,
			BpmSystem bpmSystem, IMetadata oneCMetadata, IMetadata bpmMetadata)
		{
			var activeRegisters = syncObject.Registers.Where(o => o.IsActive).ToList();
			foreach (var registerObject in activeRegisters)
			{
				var registerConfig = MakeConfig(registerObject, oneCSystem, bpmSystem, oneCMetadata, bpmMetadata);
				if (registerObject.IsCallFunction)
				{
					// The cast requires the register's source schema to be the 1C schema, which is
					// true when its direction is not BpmToOneC; otherwise an InvalidCastException
					// reaches Run's general handler.
					var registerFunction = ((_1C.Metadata.Schema)registerConfig.SourceSchema).Functions.FirstOrDefault(f => f.Name == registerObject.Function);
					if (registerFunction != null)
					{
						registerConfig.Function = new Core.Function
						{
							Name = registerFunction.Name,
							DisplayName = registerFunction.DisplayName
						};
					}
				}
				configs.Add(registerConfig);
			}
		}
		
		/// <summary>
		/// Links table part rows to their parent document: for 1C to BPM, the 1C Ref_Key feeds the
		/// BPM ParentLinkColumnName; in the other direction, the BPM parent link column feeds the
		/// 1C Ref_Key.
		/// </summary>
		private void AddTableParentLinkMapping(SyncObject tableObject, IntegrationConfig tableConfig)
		{
			IColumn sourceColumn, targetColumn;
			if (tableObject.Direction == Constants.Direction.OneCToBpm)
			{
				sourceColumn = tableConfig.SourceSchema.GetColumn("Ref_Key");
				targetColumn = tableConfig.TargetSchema.GetColumn(tableObject.ParentLinkColumnName);
			}
			else
			{
				targetColumn = tableConfig.TargetSchema.GetColumn("Ref_Key");
				sourceColumn = tableConfig.SourceSchema.GetColumn(tableObject.ParentLinkColumnName);
			}
			tableConfig.Mappings.Add(new Core.Mapping
			{
				Type = MappingType.ColumnToColumn,
				SourceColumn = sourceColumn,
				TargetColumn = targetColumn,
				UseInDeduplication = tableConfig.Mappings.Any(t => t.UseInDeduplication)
			});
		}
		
		/// <summary>
		/// Direction decides the roles: BpmToOneC makes BPM the source and 1C the target, and any
		/// other direction value reverses them. BPM keys are always the primary column; 1C keys
		/// come from MakeOneCKeyColumns.
		/// </summary>
		private IntegrationConfig MakeConfig(SyncObject syncObject, _1C.OneCSystem oneCSystem,
			BpmSystem bpmSystem, IMetadata oneCMetadata, IMetadata bpmMetadata)
		{
			ISource source;
			ITarget target;
			ISchema sourceSchema, targetSchema;
			var oneCSchema = oneCMetadata.GetSchemaByName(syncObject.OneCSchema);
			var bpmSchema = bpmMetadata.GetSchemaByName(syncObject.BpmSchema);
			IList<IColumn> sourceKeyColumns, targetKeyColumns;
			if (syncObject.Direction == Constants.Direction.BpmToOneC)
			{
				source = bpmSystem;
				target = oneCSystem;
				sourceSchema = bpmSchema;
				targetSchema = oneCSchema;
				// These casts require the metadata objects to return the concrete BPM and 1C
				// schema types.
				sourceKeyColumns = MakeBpmKeyColumns((Schema)bpmSchema);
				targetKeyColumns = MakeOneCKeyColumns((_1C.Metadata.Schema)oneCSchema, syncObject.OneCIdentityColumns);
			}
			else
			{
				source = oneCSystem;
				target = bpmSystem;
				sourceSchema = oneCSchema;
				targetSchema = bpmSchema;
				targetKeyColumns = MakeBpmKeyColumns((Schema)bpmSchema);
				sourceKeyColumns = MakeOneCKeyColumns((_1C.Metadata.Schema)oneCSchema, syncObject.OneCIdentityColumns);
			}
			IList<IMapping> mappings = MakeMappings(syncObject.Mappings, sourceSchema, targetSchema, syncObject.Direction);
			// Rule statements resolve reference schemas in the 1C metadata, whichever side is the
			// target.
			IList<IRule> rules = MakeRules(syncObject.Rules, sourceSchema, targetSchema, oneCMetadata);
			
			FilterCollection filters = MakeFilters(syncObject.Filters, sourceSchema);
			
			var config = new IntegrationConfig
			{
				Source = source,
				Target = target,
				SourceSchema = sourceSchema,
				TargetSchema = targetSchema,
				Mappings = mappings,
				Rules = rules,
				SourceKeyColumns = sourceKeyColumns,
				TargetKeyColumns = targetKeyColumns,
				Filters = filters,
				UseSignal = syncObject.UseSignal,
				Priority = syncObject.Priority,
				IsOnlySourceRecords = syncObject.IsOnlySourceRecords,
				UseBySection = syncObject.UseBySection
			};
			return config;
		}
		
		/// <summary>
		/// Returns null when filters are missing or disabled. Otherwise the root item is cast to
		/// FilterCollection, so it must be a "BPMSoft.FilterGroup" item.
		/// </summary>
		private FilterCollection MakeFilters(FilterItem syncObjectFilters, ISchema sourceSchema)
		{
			if (syncObjectFilters == null || !syncObjectFilters.IsEnabled)
			{
				return null;
			}
			//Здесь слегка сложнее, т.к. фильтр может приехать в виде одной записи, вообще не содержащей фильтров.
			return (FilterCollection) MakeFilterItem(syncObjectFilters, sourceSchema);
		}
		
		/// <summary>
		/// Converts the stored filter tree recursively. Groups become FilterCollection objects
		/// whose operation is Or when LogicalOperation is 1 and And for any other value, and
		/// disabled children are dropped, so a group can end up empty. Leaves become a QueryFilter
		/// on the source column named by the left expression.
		/// </summary>
		private IQueryFilterItem MakeFilterItem(FilterItem settingsFilter, ISchema sourceSchema)
		{
			if (settingsFilter.ClassName == "BPMSoft.FilterGroup")
			{
				FilterCollection collection = new FilterCollection {
					LogicalOperation = settingsFilter.LogicalOperation == 1
						? LogicalOperation.Or
						: LogicalOperation.And
				};
				
				foreach (var item in settingsFilter.Items)
				{
					if (item.Value.IsEnabled)
					{
						collection.Add(MakeFilterItem(item.Value, sourceSchema));
					}
				}

				return collection;
			}

			var column = sourceSchema.GetColumn(settingsFilter.LeftExpression.ColumnPath);
			RightExpression rightExpression;
			// For FilterType 4, only the first of RightExpressions is used and any further values
			// are ignored.
			if (settingsFilter.FilterType == 4)
			{
				rightExpression = settingsFilter.RightExpressions[0];
			}
			else
			{
				rightExpression = settingsFilter.RightExpression;
			}
			object filterValue = null;
			if (rightExpression != null)
			{
				// A JObject parameter is replaced in the settings object itself by the string in
				// its "value" field before conversion, so later readers of these settings see the
				// string.
				if (rightExpression.Parameter.Value is JObject val)
				{
					rightExpression.Parameter.Value = val["value"].ToString();
				}
				// Converted to the source column's type; a leaf with no right expression keeps a
				// null value.
				filterValue = DataConverter.GetTypedObject(column.Type, rightExpression.Parameter.Value);
			}

			var filter = new QueryFilter
			{
				Column = column,
				ComparisonType = ComparisonTypeConverter.GetFilterComparisonTypeFromEsq(settingsFilter.ComparisonType),
				Value = filterValue
			};
			return filter;
		}
		
		/// <summary>
		/// BPM records are always matched on the schema's primary column alone.
		/// </summary>
		private IList<IColumn> MakeBpmKeyColumns(Schema bpmSchema)
		{
			var bpmKeyColumns = new List<IColumn> { bpmSchema.PrimaryColumn };
			return bpmKeyColumns;
		}
		
		/// <summary>
		/// Catalogs, documents, exchange plans and charts of accounts are keyed by the single
		/// Ref_Key column. Every other 1C type uses the configured identity columns with duplicates
		/// removed and sorted by name. For example, ["Period", "Node", "Period"] becomes the
		/// columns Node and Period.
		/// </summary>
		private IList<IColumn> MakeOneCKeyColumns(Integration._1C.Metadata.Schema oneCSchema, IList<string> identityColumns)
		{
			const int initialCapacity = 2;
			var results = new List<IColumn>(initialCapacity);
			//Добавляем поле ссылка
			if (oneCSchema.Type == ObjectClass.ChartOfAccounts)
			{
				// This adds to the caller's list, so the SyncObject's OneCIdentityColumns itself
				// grows.
				identityColumns.Add("Ref_Key");
			}
			//Для всех типов кроме регистров сведений (и счетов учета) поле ссылка используется как первичный ключ
			if (oneCSchema.Type != ObjectClass.ChartOfAccounts && oneCSchema.Type != ObjectClass.Catalog && oneCSchema.Type != ObjectClass.Document
			    && oneCSchema.Type != ObjectClass.ExchangePlan)
			{
				return identityColumns.Distinct().OrderBy(e => e).Select(oneCSchema.GetColumn).ToList();
			}
			//Если это не регистр сведений или бизнес-процесс, то оставляем ровно одну колонку -- ссылку
			results.Add(oneCSchema.GetColumn("Ref_Key"));
			return results;
		}
		
		/// <summary>
		/// Only active rules are kept: conditions resolve columns in the source schema and
		/// statements in the target schema.
		/// </summary>
		private IList<IRule> MakeRules(IList<Settings.Rule> syncObjectRules, ISchema sourceSchema, ISchema targetSchema,
			IMetadata metadata)
		{
			const int initialCapacity = 2;
			var rules = new List<IRule>(initialCapacity);
			var activeRules = syncObjectRules.Where(r => r.IsActive).ToList();
			foreach (var syncRule in activeRules)
			{
				var conditions = MakeConditions(syncRule.Conditions, sourceSchema, metadata);
				var statements = MakeStatements(syncRule.Statements, targetSchema, metadata);
				var rule = new Core.Rule
				{
					If = conditions,
					Then = statements
				};
				rules.Add(rule);
			}
			return rules;
		}
		
		private IList<IStatement> MakeStatements(IList<Settings.Statement> syncRuleStatements, ISchema targetSchema, IMetadata metadata)
		{
			var statements = new List<IStatement>();
			foreach (var syncStatement in syncRuleStatements)
			{
				var statement = new Core.Statement
				{
					Column = targetSchema.GetColumn(syncStatement.Column),
					Value = syncStatement.Value
				};
				// The column's type is overwritten with the setting's type. For Guid, the
				// reference schema is also resolved by the name ColumnTypeReference.
				statement.Column.ColumnType = syncStatement.ColumnMultiType;
				if (syncStatement.ColumnMultiType == BaseType.Guid)
					statement.Column.ReferenceSchema = metadata.GetSchemaByName(syncStatement.ColumnTypeReference);
				statements.Add(statement);
			}
			return statements;
		}
		
		/// <summary>
		/// Mirrors MakeStatements on the source side: the column type is forced from the setting,
		/// and Guid columns get their reference schema.
		/// </summary>
		private IList<ICondition> MakeConditions(IList<Settings.Condition> syncRuleConditions, ISchema sourceSchema, IMetadata metadata)
		{
			var conditions = new List<ICondition>();
			foreach (var syncCondition in syncRuleConditions)
			{
				var condition = new Core.Condition
				{
					Column = sourceSchema.GetColumn(syncCondition.Column),
					ComparisonType = syncCondition.ComparisonType,
					Value = syncCondition.Value,
				};
				condition.Column.ColumnType = syncCondition.ColumnMultiType;
				if (syncCondition.ColumnMultiType == BaseType.Guid)
					condition.Column.ReferenceSchema = metadata.GetSchemaByName(syncCondition.ColumnTypeReference);
				conditions.Add(condition);
			}
			return conditions;
		}
		
		/// <summary>
		/// For each active mapping, direction decides whether Column1C or ColumnBpm is the source
		/// name. Column mappings resolve a source column; any other type carries ConstValue with a
		/// null source column.
		/// </summary>
		private IList<IMapping> MakeMappings(IList<Settings.Mapping> syncObjectMappings, ISchema sourceSchema, ISchema targetSchema, Guid direction)
		{
			const int initialCapacity = 2;
			var mappings = new List<IMapping>(initialCapacity);
			var activeMappings = syncObjectMappings.Where(m => m.IsActive).ToList();
			foreach (var syncMapping in activeMappings)
			{
				string sourceColumnName;
				string targetColumnName;
				if (direction == Constants.Direction.BpmToOneC)
				{
					sourceColumnName = syncMapping.ColumnBpm;
					targetColumnName = syncMapping.Column1C;
				}
				else
				{
					sourceColumnName = syncMapping.Column1C;
					targetColumnName = syncMapping.ColumnBpm;
				}
				
				IColumn sourceColumn = null;
				object constValue = null;
				if (syncMapping.Type == Constants.FieldMappingType.Column)
				{
					sourceColumn = sourceSchema.GetColumn(sourceColumnName);
				}
				else
				{
					constValue = syncMapping.ConstValue;
				}
				var targetColumn = targetSchema.GetColumn(targetColumnName);
				// A multitype target takes its concrete type from the mapping before the mapping
				// is built.
				if (targetColumn.Type == BaseType.Multitype)
				{
					targetColumn.ColumnType = syncMapping.ColumnType;
				}
				var mapping = new Core.Mapping
				{
					Type = syncMapping.Type == Constants.FieldMappingType.Column ? MappingType.ColumnToColumn : MappingType.ConstValue,
					SourceColumn = sourceColumn,
					TargetColumn = targetColumn,
					ConstValue = constValue,
					UseInDeduplication = syncMapping.UseInDeduplication,
					ColumnType = syncMapping.ColumnType,
					ColumnReference = syncMapping.ColumnReference
				};
				mappings.Add(mapping);
				//Если поле представляет собой множественный тип, то добавляем еще маппинг типа поля
				//Имя поля представляет из себя FiledName_Type
				if (targetColumn.Type == BaseType.Multitype)
				{
					var typeColumn = targetSchema.GetColumn(targetColumn.Name + "_Type");
					var typeMapping = new Core.Mapping
					{
						Type = MappingType.ConstValue,
						SourceColumn = null,
						TargetColumn = typeColumn,
						ConstValue = GetColumnTypeValue(syncMapping),
						UseInDeduplication = false
					};
					mappings.Add(typeMapping);
				}
			}
			return mappings;
		}
		
		/// <summary>
		/// Gives the type name written into a multitype's _Type column: OData Edm names for simple
		/// types, "StandardODATA." plus the reference name for Guid, and an empty string for any
		/// other type.
		/// </summary>
		private string GetColumnTypeValue(Settings.Mapping mapping)
		{
			switch (mapping.ColumnType)
			{
				case BaseType.Guid:
					return "StandardODATA." + mapping.ColumnReference;
				case BaseType.String:
					return "Edm.String";
				case BaseType.Boolean:
					return "Edm.Boolean";
				case BaseType.Integer:
					return "Edm.Int32";
				case BaseType.Double:
					return "Edm.Double";
				case BaseType.DateTime:
					return "Edm.DateTime";
				case BaseType.Array:
					return "Edm.Array";
				default:
					return "";
			}
		}
		
		#endregion
		
		#region Validation
		/// <summary>
		/// Every object needs at least one mapping and at most 15 column mappings; constant
		/// mappings are not counted toward that limit. Column mappings need both column names, and
		/// other mappings need a non-null ConstValue.
		/// </summary>
		private void ValidateSyncObject(SyncObject syncObject, bool strict = true)
		{
			const int maxColumnMappingsCount = 15;
			if (syncObject.Mappings.Count == 0)
			{
				throw new ValidationException(ValidationCheck.MappingIsEmpty, syncObject);
			}
			if (syncObject.Mappings.Count(m => m.Type == Constants.FieldMappingType.Column) > maxColumnMappingsCount)
			{
				throw new ValidationException(ValidationCheck.TooManyMappings, syncObject);
			}
			foreach (var mapping in syncObject.Mappings)
			{
				if (mapping.Type == Constants.FieldMappingType.Column)
				{
					if (string.IsNullOrEmpty(mapping.Column1C) || string.IsNullOrEmpty(mapping.ColumnBpm))
					{
						throw new ValidationException(ValidationCheck.ColumnInMappingIsEmpty, syncObject);
					}
				}
				else
				{
					if (mapping.ConstValue == null)
					{
						throw new ValidationException(ValidationCheck.ValueInMappingIsEmpty, syncObject);
					}
				}
			}
			if (strict)
			{
				// In strict mode, all table parts and registers are checked recursively, inactive
				// ones included. A table part needs at least one identity column, and a register
				// needs at least two.
				foreach (var tableObject in syncObject.TableParts)
				{
					ValidateSyncObject(tableObject);
					if (tableObject.OneCIdentityColumns.Count == 0)
					{
						throw new ValidationException(ValidationCheck.IdentityColumnsInTablePartIsEmpty, tableObject);
					}
				}
				foreach (var registerObject in syncObject.Registers)
				{
					ValidateSyncObject(registerObject);
					if (registerObject.OneCIdentityColumns.Count < 2) //хотя бы 2 поля (1 = узел, 2, 3...)
					{
						throw new ValidationException(ValidationCheck.IdentityColumnsInRegisterIsEmpty, registerObject);
					}
				}
			}
		}
		
		private void ValidateSyncObjects(IList<SyncObject> syncObjects, bool strict = true)
		{
			foreach (var syncObject in syncObjects)
			{
				ValidateSyncObject(syncObject, strict);
			}
		}
		
		/// <summary>
		/// Checked in order: the setting exists, it has a 1C connection with a non-empty Id, it has
		/// sync objects, and at least one of them is active. The first failing check throws a
		/// ValidationException with no sync object attached.
		/// </summary>
		private void ValidateSettings(SyncSetting settings)
		{
			if (settings == null)
			{
				throw new ValidationException(ValidationCheck.SettingIsNull, null);
			}
			if (settings.OneCConnection == null || settings.OneCConnection.Id == Guid.Empty)
			{
				throw new ValidationException(ValidationCheck.OneCConnectionIsNull, null);
			}
			if (settings.SyncObjects.Count == 0)
			{
				throw new ValidationException(ValidationCheck.ListOfObjectsIsEmpty, null);
			}
			var countOfActiveObjects = settings.SyncObjects.Count(o => o.IsActive);
			if (countOfActiveObjects == 0)
			{
				throw new ValidationException(ValidationCheck.ZeroActivatedObjects, null);
			}
		}
		#endregion
	}
}
