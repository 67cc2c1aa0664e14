/*
 * Builds and runs data synchronization between the platform and a 1C OData service from a stored
 * sync setting. Run reads and validates the setting, turns each active sync object, with its
 * active table parts and registers, into IntegrationConfig objects, orders them with
 * GraphUtils.SortConfigs and hands them to Core.IntegrationRunner. RunByEntity follows the same
 * path for one record of one schema, adding a filter on that record's key. Each config gets its
 * source, target, key columns, mappings, rules and filters from the object's direction and from
 * both systems' metadata. Validation failures come back as an unsuccessful RunResult carrying the
 * exception message, while other exceptions are also logged.
 */
namespace Integration.BpmOnline
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using _1C;
	using _1C.Metadata;
	using Core;
	using Odata;
	using Settings;
	using Terrasoft.Core;
	using Terrasoft.Core.DB;

	/// <summary>
	/// Запуск интеграции.
	/// </summary>
	public class IntegrationRunner
	{
		private readonly UserConnection _userConnection;
		private readonly DbSyncSettingStorage _settingStorage;
		private readonly SyncHistory _syncHistory;

		/// <summary>
		/// The settings storage and the sync history both use the same user connection as the
		/// runner.
		/// </summary>
		public IntegrationRunner(UserConnection userConnection)
		{
			_userConnection = userConnection;
			_settingStorage = new DbSyncSettingStorage(userConnection);
			_syncHistory = new SyncHistory(_userConnection);
		}

		/// <summary>
		/// Validation runs before any connection to 1C is opened, so a bad setting fails without
		/// network traffic; isAsync is passed straight through to Core.IntegrationRunner.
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
				// ValidateSettings must come first, because it throws on a null setting before
				// settings.SyncObjects is read on the next line.
				ValidateSettings(settings);
				// Only active objects are checked here, but strict validation also walks every
				// table part and register of those objects, whether or not they are active.
				ValidateSyncObjects(settings.SyncObjects.Where(o => o.IsActive).ToList());

				var integrationConfigs = PrepareIntegrationConfigs(settings, logger);

				// The metrics handler is attached only on this path; RunByEntity runs without one.
				var systemRunner = new Core.IntegrationRunner(logger, _syncHistory)
									{
										UpdateMetricsHandler = new UpdateMetricsHandler(settings, processEngine, _userConnection)
									};

				return systemRunner.Run(integrationConfigs, isAsync);
			}
			catch (ValidationException vex)
			{
				// Validation failures are not logged and do not change the setting's status.
				return new RunResult { IsSuccess = false, Message = vex.Message };
			}
			catch (Exception e)
			{
				logger.LogError(e.Message + " \nStackTrace" + e.StackTrace);
				// The status is reset to NotRunning only for unexpected failures.
				UpdateStatus(settingId, Constants.SyncStatus.NotRunning);
				return new RunResult { IsSuccess = false, Message = e.Message, StackTrace = e.StackTrace };
			}
		}

		/// <summary>
		/// Finds the setting through the first sync object configured for the schema; if several
		/// settings cover it, only objectsInSetting[0] decides. The run is always synchronous.
		/// </summary>
		public RunResult RunByEntity(string schemaName, Guid entityId)
		{
			var objectsInSetting = _settingStorage.GetSyncObjectsForEntity(schemaName);
			if (objectsInSetting.Count == 0)
				return new RunResult { IsSuccess = false, Message = "Для объекта " + schemaName + " не настроена интеграция по разделу" };
			Guid settingId = objectsInSetting[0].SettingId;

			// Read is outside the try block, so an exception while reading reaches the caller
			// instead of becoming a RunResult.
			var settings = _settingStorage.Read(settingId);

			var logger = new Logger(_userConnection, settingId);

			try
			{
				ValidateSettings(settings);
				// If no active section-level object matches the schema, nothing is validated and
				// an empty config list is built.
				ValidateSyncObjects(settings.SyncObjects.Where(o => o.IsActive && o.UseBySection && o.BpmSchema == schemaName).ToList());

				var integrationConfigs = PrepareIntegrationEntityConfigs(settings, entityId, schemaName, logger);
				var systemRunner = new Core.IntegrationRunner(logger, _syncHistory);

				return systemRunner.Run(integrationConfigs, false);
			}
			catch (ValidationException vex)
			{
				return new RunResult { IsSuccess = false, Message = vex.Message };
			}
			catch (Exception e)
			{
				logger.LogError(e.Message + " \nStackTrace" + e.StackTrace);
				return new RunResult { IsSuccess = false, Message = e.Message, StackTrace = e.StackTrace };
			}
		}

		/// <summary>
		/// Writes the status straight to the Smr1cSyncSetting row with a parameterized update,
		/// bypassing entity logic.
		/// </summary>
		private void UpdateStatus(Guid settingId, Guid statusId)
		{
			var update = (Update)new Update(_userConnection, "Smr1cSyncSetting")
				.Set("SyncStatusId", Column.Parameter(statusId))
				.Where("Id").IsEqual(Column.Parameter(settingId));
			update.Execute();
		}

		/// <summary>
		/// Uses the same connection setup as PrepareIntegrationConfigs, but it handles only
		/// matching section-level objects, orders them by descending Priority instead of graph
		/// sorting, and adds no table parts, registers or commit functions.
		/// </summary>
		private IList<IntegrationConfig> PrepareIntegrationEntityConfigs(SyncSetting settings, Guid entityId, string schemaName, ILogger logger)
		{
			var bpmMetadata = new
				Metadata.Metadata(_userConnection.EntitySchemaManager);
			// A malformed address throws UriFormatException here, which the caller's general catch
			// turns into a failed result.
			var uri = new Uri(settings.OneCConnection.Uri);
			var credentialCache = new NetworkCredential(settings.OneCConnection.Login,
				settings.OneCConnection.Password);
			var httpClient = new HttpClient(uri, credentialCache);
			// The 1C metadata is fetched over the same HTTP client that later carries the data
			// requests.
			var oneCMetadata = _1C.Metadata.Metadata.Load(httpClient);
			var oneCClient = new Client(httpClient);
			var oneCSystem = new OneCSystem(
				settings.OneCConnection.Id.ToString(),
				oneCClient, logger);
			var bpmSystem = new BpmSystem(_userConnection);

			var configs = new List<IntegrationConfig>();
			foreach (var tableObject in settings.SyncObjects.Where(o => o.UseBySection && o.IsActive && o.BpmSchema == schemaName).OrderByDescending(o => o.Priority).ToArray())
			{
				var entityTableConfig = MakeConfig(tableObject, oneCSystem, bpmSystem, oneCMetadata, bpmMetadata);
				// Every config is narrowed to the single record, so the run touches only that
				// entity.
				AddFilterByEntity(entityTableConfig, entityId);
				configs.Add(entityTableConfig);
			}
			return configs;
		}

		/// <summary>
		/// The filter always uses the first source key column. A local source is filtered by
		/// entityId itself; otherwise the linked id that sync history holds for this record against
		/// the config's target schema and target system is used.
		/// </summary>
		private void AddFilterByEntity(IntegrationConfig config, Guid entityId)
		{
			object entityValue;
			var entityColumn = config.SourceKeyColumns[0];
			if (config.Source.IsLocal)
			{
				entityValue = entityId;
			}
			else
			{
				string targetId = _syncHistory.GetTargetId(entityId.ToString(), config.TargetSchema, config.Target);
				// No history link means the record was never matched, so the whole entity run
				// fails with a user-facing message.
				if (string.IsNullOrEmpty(targetId))
				{
					throw new Exception("Данная запись не подходит под настройки интеграции данного объекта.\n\nОбратитесь к системному администратору.");
				}
				// Guid.Parse throws FormatException if the stored id is not a GUID.
				entityValue = Guid.Parse(targetId);
			}
			// Filters is null when the sync object has no enabled filter, because MakeFilters
			// returns null in that case.
			if (config.Filters == null)
			{
				config.Filters = new FilterCollection();
			}
			config.Filters.Add(new QueryFilter { ComparisonType = ComparisonType.Equal, Value = entityValue, Column = entityColumn });

		}

		/// <summary>
		/// Passes all sync objects on, and MakeConfigs drops the inactive ones.
		/// </summary>
		private IList<IntegrationConfig> PrepareIntegrationConfigs(SyncSetting settings, ILogger logger)
		{
			var bpmMetadata = new
				Metadata.Metadata(_userConnection.EntitySchemaManager);
			var uri = new Uri(settings.OneCConnection.Uri);
			var credentialCache = new NetworkCredential(settings.OneCConnection.Login,
				settings.OneCConnection.Password);
			var httpClient = new HttpClient(uri, credentialCache);
			logger.LogInformation("Load 1C metadata");
			var oneCMetadata = _1C.Metadata.Metadata.Load(httpClient);
			var oneCClient = new Client(httpClient);
			var oneCSystem = new OneCSystem(
				settings.OneCConnection.Id.ToString(),
				oneCClient, logger);
			var bpmSystem = new BpmSystem(_userConnection);
			var configs = MakeConfigs(settings.SyncObjects, oneCSystem, bpmSystem,
				oneCMetadata, bpmMetadata);
			// The configs are reordered by GraphUtils.SortConfigs, so the run order is not the
			// order in which they were added.
			return GraphUtils.SortConfigs(configs);
		}

		/// <summary>
		/// Each active object adds its own config, then its active table parts, then its active
		/// registers, so a parent's config comes before its children's.
		/// </summary>
		private IList<IntegrationConfig> MakeConfigs(IList<SyncObject> syncObjects,
			OneCSystem oneCSystem, BpmSystem bpmSystem, IMetadata oneCMetadata, IMetadata bpmMetadata)
		{
			var configs = new List<IntegrationConfig>(4);
			foreach (var syncObject in syncObjects.Where(o => o.IsActive).ToList())
			{
				var tableConfig = MakeConfig(syncObject, oneCSystem,
					bpmSystem, oneCMetadata, bpmMetadata);
				// Only the main object's config can get a commit function; table part and register
				// configs never do.
				AddCommitFunction(tableConfig, syncObject);
				configs.Add(tableConfig);
				AddTableConfigs(configs, syncObject, oneCSystem, bpmSystem, oneCMetadata, bpmMetadata);
				AddRegisterConfigs(configs, syncObject, oneCSystem, bpmSystem, oneCMetadata, bpmMetadata);
			}

			return configs;
		}

		/// <summary>
		/// Only objects sent from the platform to 1C with PostDocument set get the "PostDocument"
		/// commit function; every other config keeps its existing CommitFunction.
		/// </summary>
		private void AddCommitFunction(IntegrationConfig config, SyncObject syncObject)
		{
			if (syncObject.Direction == Constants.Direction.BpmToOneC && syncObject.PostDocument)
			{
				config.CommitFunction = new Core.Function
				{
					Name = "PostDocument",
					DisplayName = "PostDocument"
				};
			}
		}

		/// <summary>
		/// Each active table part gets an extra column mapping that links its rows to the parent
		/// object.
		/// </summary>
		private void AddTableConfigs(IList<IntegrationConfig> configs, SyncObject syncObject,
			OneCSystem oneCSystem, BpmSystem bpmSystem, IMetadata oneCMetadata, IMetadata bpmMetadata)
		{
			foreach (var tableObject in syncObject.TableParts.Where(o => o.IsActive).ToList())
			{
				var tableConfig = MakeConfig(tableObject, oneCSystem, bpmSystem, oneCMetadata, bpmMetadata);
				AddTableParentLinkMapping(tableObject, tableConfig);
				configs.Add(tableConfig);
			}
		}

		/// <summary>
		/// When IsCallFunction is set, the function is looked up by name in the source schema; if
		/// no function matches, the config is added without one.
		/// </summary>
		private void AddRegisterConfigs(IList<IntegrationConfig> configs, SyncObject syncObject,
			OneCSystem oneCSystem, BpmSystem bpmSystem, IMetadata oneCMetadata, IMetadata bpmMetadata)
		{
			foreach (var registerObject in syncObject.Registers.Where(o => o.IsActive).ToList())
			{
				var registerConfig = MakeConfig(registerObject, oneCSystem, bpmSystem, oneCMetadata, bpmMetadata);
				if (registerObject.IsCallFunction)
				{
					// The cast requires the source schema to be a 1C schema, so the register must
					// not be in the platform-to-1C direction.
					var function = ((_1C.Metadata.Schema)registerConfig.SourceSchema).Functions.FirstOrDefault((f) => f.Name == registerObject.Function);
					if (function != null)
					{
						registerConfig.Function = new Core.Function
						{
							Name = function.Name,
							DisplayName = function.DisplayName
						};
					}
				}
				configs.Add(registerConfig);
			}
		}

		/// <summary>
		/// For 1C-to-platform, Ref_Key of the 1C table part feeds the platform column named by
		/// ParentLinkColumnName; any other direction maps the other way round.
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
				Type = MappingType.Column,
				SourceColumn = sourceColumn,
				TargetColumn = targetColumn
			});
		}

		/// <summary>
		/// Any direction other than BpmToOneC is treated as 1C-to-platform. The platform key is
		/// always Id, and the 1C key comes from MakeOneCKeyColumns. Mappings and rules are resolved
		/// against both schemas, filters only against the source schema.
		/// </summary>
		private IntegrationConfig MakeConfig(SyncObject syncObject,
			OneCSystem oneCSystem, BpmSystem bpmSystem, IMetadata oneCMetadata, IMetadata bpmMetadata)
		{
			var oneCSchema = oneCMetadata.GetSchemaByName(syncObject.OneCSchema);
			var bpmSchema = bpmMetadata.GetSchemaByName(syncObject.BpmSchema);
			// Example: for BpmToOneC the platform schema is the source and the 1C schema the
			// target; for OneCToBpm the roles swap.
			var sourceSchema = syncObject.Direction == Constants.Direction.BpmToOneC
				? bpmSchema
				: oneCSchema;
			var targetSchema = syncObject.Direction == Constants.Direction.BpmToOneC
				? oneCSchema
				: bpmSchema;
			ITarget target;
			IList<IColumn> sourceKeyColumns;
			IList<IColumn> targetKeyColumns;
			ISource source;
			if (syncObject.Direction == Constants.Direction.BpmToOneC)
			{
				source = bpmSystem;
				target = oneCSystem;
				// The casts require each metadata object to return its own concrete Schema type.
				sourceKeyColumns = MakeBpmKeyColumns((Metadata.Schema)bpmSchema);
				targetKeyColumns = MakeOneCKeyColumns((_1C.Metadata.Schema)oneCSchema, syncObject.OneCIdentityColumns);
			}
			else
			{
				source = oneCSystem;
				target = bpmSystem;
				targetKeyColumns = MakeBpmKeyColumns((Metadata.Schema)bpmSchema);
				sourceKeyColumns = MakeOneCKeyColumns((_1C.Metadata.Schema)oneCSchema, syncObject.OneCIdentityColumns);
			}
			var mappings = MakeMappings(syncObject.Mappings, sourceSchema,
				targetSchema, syncObject.Direction);

			var rules = MakeRules(syncObject.Rules, sourceSchema, targetSchema);
			var filter = MakeFilters(syncObject.Filters, sourceSchema);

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
				Filters = filter,
				UseSignal = syncObject.UseSignal,
				Priority = syncObject.Priority,
				IsOnlySourceRecords = syncObject.IsOnlySourceRecords,
				UseBySection = syncObject.UseBySection
			};
			return config;
		}

		/// <summary>
		/// A missing or disabled filter means no filtering at all. The root item must be a filter
		/// group, or the cast to FilterCollection fails.
		/// </summary>
		private FilterCollection MakeFilters(Settings.Filters.FilterItem syncObjectFilters, ISchema sourceSchema)
		{
			if (syncObjectFilters == null || !syncObjectFilters.IsEnabled)
			{
				return null;
			}
			return (FilterCollection)MakeFilterItem(syncObjectFilters, sourceSchema);
		}

		/// <summary>
		/// Builds the filter tree recursively: a "Terrasoft.FilterGroup" item becomes a
		/// FilterCollection, and every other item becomes a single QueryFilter on a source column.
		/// </summary>
		private IQueryFilterItem MakeFilterItem(Settings.Filters.FilterItem settingsFilter, ISchema sourceSchema)
		{
			if (settingsFilter.ClassName == "Terrasoft.FilterGroup")
			{
				var filterGroup = new FilterCollection
				{
					LogicalOperation = settingsFilter.LogicalOperation == 1 ? LogicalOperation.Or : LogicalOperation.And
				};
				foreach (var item in settingsFilter.Items)
				{
					// Disabled child items are skipped, together with their whole subtree.
					if (item.Value.IsEnabled)
					{
						filterGroup.Add(MakeFilterItem(item.Value, sourceSchema));
					}
				}

				return filterGroup;
			}
			var columnPath = settingsFilter.LeftExpression.ColumnPath;
			var sourceColumn = sourceSchema.GetColumn(columnPath);
			Settings.Filters.RightExpression rightExpression;
			// For FilterType 4 the value comes from the first RightExpressions entry, and the
			// remaining entries are ignored.
			if (settingsFilter.FilterType == 4)
			{
				rightExpression = settingsFilter.RightExpressions[0];
			}
			else
			{
				rightExpression = settingsFilter.RightExpression;
			}
			object value = null;
			// Without a right expression the filter's Value stays null.
			if (rightExpression != null)
			{
				// A JSON object value is replaced by its "value" property as a string. The
				// settings object is changed in place, and the value is then converted to the
				// column's type.
				if (rightExpression.Parameter.Value is Newtonsoft.Json.Linq.JObject obj)
				{
					rightExpression.Parameter.Value = obj["value"].ToString();
				}
				value = DataConverter.GetTypedObject(sourceColumn.Type, rightExpression.Parameter.Value);
			}

			return new QueryFilter
			{
				Column = sourceColumn,
				ComparisonType = ComparisonTypeConverter.GetFilterComparisonTypeFromEsq(settingsFilter.ComparisonType),
				Value = value
			};
		}

		/// <summary>
		/// The platform side is always keyed by a single Id column.
		/// </summary>
		private IList<IColumn> MakeBpmKeyColumns(Metadata.Schema bpmSchema)
		{
			return new List<IColumn>
			{
				bpmSchema.GetColumn("Id")
			};
		}

		/// <summary>
		/// For information registers Ref_Key is appended to the caller's list, which changes the
		/// sync object's OneCIdentityColumns; repeated calls add duplicates, which Distinct
		/// removes.
		/// </summary>
		private IList<IColumn> MakeOneCKeyColumns(_1C.Metadata.Schema oneCSchema,
			IList<string> identityColumns)
		{
			var result = new List<IColumn>(2);
			if (oneCSchema.Type == ObjectClass.InformationRegister)
			{
				identityColumns.Add("Ref_Key");
			}
			// Registers, catalogs, enumerations and characteristic charts are keyed by their
			// identity columns, deduplicated and sorted by name. Example: a register with Period
			// and Counterparty_Key gives Counterparty_Key, Period, Ref_Key.
			if (oneCSchema.Type == ObjectClass.InformationRegister || oneCSchema.Type == ObjectClass.Catalog
				|| oneCSchema.Type == ObjectClass.Enumeration || oneCSchema.Type == ObjectClass.ChartOfCharacteristicTypes)
			{
				return identityColumns
					.Distinct()
					.OrderBy(e => e)
					.Select(oneCSchema.GetColumn)
					.ToList();
			}
			// Every other object type ignores identityColumns and is keyed by Ref_Key alone.
			result.Add(oneCSchema.GetColumn("Ref_Key"));
			return result;
		}

		/// <summary>
		/// Only active rules are used: conditions resolve against the source schema, statements
		/// against the target schema.
		/// </summary>
		private IList<IRule> MakeRules(IList<Settings.Rule> syncObjectRules, ISchema sourceSchema,
			ISchema targetSchema)
		{
			var result = new List<IRule>(2);
			foreach (var syncRule in syncObjectRules.Where(r => r.IsActive).ToList())
			{
				var conditions = MakeConditions(syncRule.Conditions, sourceSchema);
				var statements = MakeStatements(syncRule.Statements, targetSchema);
				var rule = new Core.Rule
				{
					If = conditions,
					Then = statements
				};
				result.Add(rule);
			}
			return result;
		}

		/// <summary>
		/// Statements have no active flag, so each one is kept, and its value is passed on
		/// unconverted.
		/// </summary>
		private IList<IStatement> MakeStatements(IList<Settings.Statement> syncRuleStatements, ISchema targetSchema)
		{
			var result = new List<IStatement>();
			foreach (var syncStatement in syncRuleStatements)
			{
				var statement = new Core.Statement
				{
					Column = targetSchema.GetColumn(syncStatement.Column),
					Value = syncStatement.Value
				};
				result.Add(statement);
			}
			return result;
		}

		private IList<ICondition> MakeConditions(IList<Settings.Condition> syncRuleConditions,
			ISchema sourceSchema)
		{
			var result = new List<ICondition>();
			foreach (var syncCondition in syncRuleConditions)
			{
				var condition = new Core.Condition
				{
					Column = sourceSchema.GetColumn(syncCondition.Column),
					ComparisonType = syncCondition.ComparisonType,
					Value = syncCondition.Value
				};
				result.Add(condition);
			}
			return result;
		}

		/// <summary>
		/// The direction decides which setting column is read and which is written. Column mappings
		/// resolve a source column, and other mapping types carry ConstValue instead.
		/// </summary>
		private IList<IMapping> MakeMappings(IList<Settings.Mapping> syncObjectMappings, ISchema sourceSchema,
			ISchema targetSchema, Guid direction)
		{
			var result = new List<IMapping>(2);
			foreach (var syncObjectFieldMapping in syncObjectMappings.Where(m => m.IsActive).ToList())
			{
				string sourceColumnName, targetColumnName;
				if (direction == Constants.Direction.BpmToOneC)
				{
					sourceColumnName = syncObjectFieldMapping.ColumnBpm;
					targetColumnName = syncObjectFieldMapping.Column1C;
				}
				else
				{
					sourceColumnName = syncObjectFieldMapping.Column1C;
					targetColumnName = syncObjectFieldMapping.ColumnBpm;
				}
				IColumn sourceColumn = null;
				object value = null;
				if (syncObjectFieldMapping.Type == Constants.FieldMappingType.Column)
				{
					sourceColumn = sourceSchema.GetColumn(sourceColumnName);
				}
				else
				{
					value = syncObjectFieldMapping.ConstValue;
				}
				var targetColumn = targetSchema.GetColumn(targetColumnName);
				// For a composite target the chosen value type is written onto the target column
				// object itself.
				if (targetColumn.Type == BaseType.Composite)
				{
					targetColumn.ColumnType = syncObjectFieldMapping.ColumnType;
				}

				var mapping = new Core.Mapping
				{
					Type = syncObjectFieldMapping.Type == Constants.FieldMappingType.Column
						? MappingType.Column
						: MappingType.Const,
					SourceColumn = sourceColumn,
					TargetColumn = targetColumn,
					ConstValue = value,
					UseInDeduplication = syncObjectFieldMapping.UseInDeduplication,
					ColumnType = syncObjectFieldMapping.ColumnType,
					ColumnReference = syncObjectFieldMapping.ColumnReference
				};
				result.Add(mapping);

				// A composite target also gets a constant mapping into the "<name>_Type" column.
				// Example: Owner with a Reference to Catalog_Products also writes
				// "StandardODATA.Catalog_Products" into Owner_Type.
				if (targetColumn.Type == BaseType.Composite)
				{
					var compositeColoumn = targetSchema.GetColumn(targetColumn.Name + "_Type");
					var mappingType = new Core.Mapping
					{
						Type = MappingType.Const,
						SourceColumn = null,
						TargetColumn = compositeColoumn,
						ConstValue = GetColumnTypeValue(syncObjectFieldMapping),
						UseInDeduplication = false
					};
					result.Add(mappingType);
				}
			}
			return result;
		}

		/// <summary>
		/// Maps the mapping's column type to the type name written into a composite column's _Type
		/// companion; a reference is prefixed with "StandardODATA.".
		/// </summary>
		private string GetColumnTypeValue(Settings.Mapping mapping)
		{
			switch (mapping.ColumnType)
			{
				case BaseType.Reference:
					return "StandardODATA." + mapping.ColumnReference;
				case BaseType.Text:
					return "Edm.String";
				case BaseType.Bool:
					return "Edm.Boolean";
				case BaseType.Integer:
					return "Edm.Int32";
				case BaseType.Float:
					return "Edm.Double";
				case BaseType.DateTime:
					return "Edm.DateTime";
				case BaseType.OneCTableReferences:
					return "Edm.Array";

				// Types not listed here yield an empty string.
				default:
					return "";
			}
		}

		/// <summary>
		/// Each object needs at least one mapping and at most 15 column mappings; constant mappings
		/// do not count toward the limit. Example: 15 column mappings plus 3 constants pass, 16
		/// column mappings fail.
		/// </summary>
		private void ValidateSyncObject(SyncObject syncObject, bool strict = true)
		{
			if (syncObject.Mappings.Count == 0)
			{
				throw new ValidationException(ValidationCheck.MappingIsEmpty, syncObject);
			}

			if (syncObject.Mappings.Count(m => m.Type == Constants.FieldMappingType.Column) > 15)
			{
				throw new ValidationException(ValidationCheck.TooManyMappings, syncObject);
			}
			foreach (var mapping in syncObject.Mappings)
			{
				if (mapping.Type == Constants.FieldMappingType.Column)
				{
					// A column mapping needs both the 1C name and the platform name.
					if (String.IsNullOrEmpty(mapping.Column1C) || String.IsNullOrEmpty(mapping.ColumnBpm))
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

			// Nested objects are validated with strict left at its default, so table parts and
			// registers found at any depth are checked as well.
			if (strict)
			{
				foreach (var tableObject in syncObject.TableParts)
				{
					ValidateSyncObject(tableObject);
					// A table part needs at least one identity column.
					if (tableObject.OneCIdentityColumns.Count == 0)
					{
						throw new ValidationException(ValidationCheck.IdentityColumnsInTablePartIsEmpty, tableObject);
					}
				}
				foreach (var registerObject in syncObject.Registers)
				{
					ValidateSyncObject(registerObject);
					// A register needs at least two identity columns, counted before
					// MakeOneCKeyColumns appends Ref_Key.
					if (registerObject.OneCIdentityColumns.Count < 2)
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
		/// The checks run in order: a null setting, then a missing connection or one with an empty
		/// Id, then no objects at all, then no active object. The first failure throws.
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
			if (settings.SyncObjects.Count(o => o.IsActive) == 0)
			{
				throw new ValidationException(ValidationCheck.ZeroActivatedObjects, null);
			}
		}
	}
}
