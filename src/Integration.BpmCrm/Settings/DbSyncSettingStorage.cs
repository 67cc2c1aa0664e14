/*
 * Saves a sync setting tree to the database and loads it back. Write inserts the setting row
 * first, then each top-level sync object with its mappings, rules, table parts and registers, then
 * the post processes. Each parent row gets a fresh Guid before its insert so that its child rows
 * can point at it. Read rebuilds the same tree: it loads the setting, its schedule user and its 1C
 * connection, then the top-level objects, and fetches children level by level with one IN query
 * per table, attaching each row to its owner by id. Table parts and registers share the
 * SmrSyncObject table with top-level objects but are linked through SyncObjectId rather than
 * SettingId.
 */
namespace Integration.BpmCrm.Settings
{
	using BPMSoft.Core.DB;
	using Core;
	using Integration.Core;
	using Newtonsoft.Json;
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using Constants = Integration.BpmCrm.Constants;

	public class DbSyncSettingStorage
	{
		/// <summary>
		/// Every insert and select in this class runs through this connection; reads open a DB
		/// executor from it with EnsureDBConnection.
		/// </summary>
		private readonly BPMSoft.Core.UserConnection _userConnection;

		public DbSyncSettingStorage(BPMSoft.Core.UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		/// <summary>
		/// Always assigns a new Id, so writing the same object twice creates a second setting
		/// rather than updating the first. The setting row goes in first, with status NotRunning,
		/// because object and post-process rows store settings.Id as their SettingId. The
		/// connection Id comes from settings.OneCConnection, so that must be set before the call.
		/// </summary>
		public void Write(SyncSetting settings)
		{
			settings.Id = Guid.NewGuid();
			new Insert(_userConnection)
					.Into("Smr1cSyncSetting")
					.Set("Id", Column.Parameter(settings.Id))
					.Set("Name", Column.Parameter(settings.Name))
					.Set("ConnectionId", Column.Parameter(settings.OneCConnection.Id))
					.Set("SyncStatusId", Column.Parameter(Constants.SyncStatus.NotRunning))
					.Execute();
			WriteObjects(settings.Id, settings.SyncObjects.ToArray());
			WritePostProcesses(settings);
		}

		/// <summary>
		/// Writes each object as a top-level row linked by SettingId, overwriting any Id it already
		/// had. The new Id is what WriteMappings, WriteRules, WriteTables and WriteRegisters store
		/// as SyncObjectId, so those calls must stay after the object's own insert.
		/// </summary>
		public void WriteObjects(Guid settingsId, SyncObject[] objects)
		{
			foreach (var syncObject in objects)
			{
				syncObject.Id = Guid.NewGuid();
				new Insert(_userConnection)
						.Into("SmrSyncObject")
						.Set("Name", Column.Parameter(syncObject.Name))
						.Set("BpmSchema", Column.Parameter(syncObject.BpmSchema))
						.Set("OneCSchema", Column.Parameter(syncObject.OneCSchema))
						.Set("DirectionId", Column.Parameter(syncObject.Direction))
						.Set("IsActive", Column.Parameter(syncObject.IsActive))
						.Set("Id", Column.Parameter(syncObject.Id))
						.Set("FiltersData", Column.Parameter(syncObject.SerializedFilters))
						.Set("UseSignal", Column.Parameter(syncObject.UseSignal))
						.Set("Priority", Column.Parameter(syncObject.Priority))
						.Set("UseBySection", Column.Parameter(syncObject.UseBySection))
						.Set("PostDocument", Column.Parameter(syncObject.PostDocument))
						.Set("IsOnlySourceRecords", Column.Parameter(syncObject.IsOnlySourceRecords))
						.Set("SettingId", Column.Parameter(settingsId))
						.Execute();
				WriteMappings(syncObject);
				WriteRules(syncObject);
				WriteTables(syncObject);
				WriteRegisters(syncObject);
			}
		}

		/// <summary>
		/// Возвращает синхронизации для задействованных в них сущностей.
		/// </summary>
		public IList<SyncObjectInSetting> GetSyncObjectsForEntity(string schemaName)
		{
			IList<SyncObjectInSetting> objectsInSetting = new List<SyncObjectInSetting>(2);
			// Only active rows flagged UseBySection match. Each match yields the object's Id and
			// its SettingId, so an entity used in two settings gives two entries, and an entity
			// used nowhere gives an empty list.
			Select select = new Select(_userConnection)
					.Column("Id")
					.Column("SettingId")
					.From("SmrSyncObject")
				.Where("BpmSchema").IsEqual(Column.Parameter(schemaName))
					.And("UseBySection").IsEqual(Column.Parameter(true))
					.And("IsActive").IsEqual(Column.Parameter(true));

			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader dataReader = select.ExecuteReader(dbExecutor))
				{
					while (dataReader.Read())
					{
						var objectInSetting = new SyncObjectInSetting {
							SyncObjectId = dataReader.GetGuid(0),
							SettingId = dataReader.GetGuid(1)
						};
						objectsInSetting.Add(objectInSetting);
					}
				}
			}
			return objectsInSetting;
		}

		/// <summary>
		/// Возвращает true, если для сущности есть возможность настройки интеграции.
		/// </summary>
		public bool GetIntegrationByEntityAbility(string schemaName)
		{
			// Runs the full query and only checks the count: true when at least one active,
			// UseBySection object uses this schema.
			IList<SyncObjectInSetting> objectsInSetting = this.GetSyncObjectsForEntity(schemaName);
			return objectsInSetting.Count > 0;
		}

		/// <summary>
		/// Table parts go into SmrSyncObject too, linked to the parent through SyncObjectId and
		/// written without SettingId, which keeps them out of the ReadObjects query.
		/// IsOnlySourceRecords and UseSignal are copied from the parent rather than from the table
		/// part. ObjectClass is stored so that ReadTables can sort rows back into TableParts or
		/// Registers. Unlike top-level objects, each table part also gets identity column rows.
		/// </summary>
		private void WriteTables(SyncObject syncObject)
		{
			foreach (var tableObject in syncObject.TableParts)
			{
				tableObject.Id = Guid.NewGuid();
				new Insert(_userConnection)
						.Into("SmrSyncObject")
						.Set("Name", Column.Parameter(tableObject.Name))
						.Set("BpmSchema", Column.Parameter(tableObject.BpmSchema))
						.Set("OneCSchema", Column.Parameter(tableObject.OneCSchema))
						.Set("DirectionId", Column.Parameter(tableObject.Direction))
						.Set("IsActive", Column.Parameter(tableObject.IsActive))
						.Set("Id", Column.Parameter(tableObject.Id))
						.Set("FiltersData", Column.Parameter(tableObject.SerializedFilters))
						.Set("ParentLinkColumnName", Column.Parameter(tableObject.ParentLinkColumnName))
						.Set("ObjectClass", Column.Parameter(tableObject.ObjectClass))
						.Set("SyncObjectId", Column.Parameter(syncObject.Id))
						.Set("IsOnlySourceRecords", Column.Parameter(syncObject.IsOnlySourceRecords))
						.Set("UseSignal", Column.Parameter(syncObject.UseSignal))
						.Execute();
				WriteMappings(tableObject);
				WriteRules(tableObject);
				WriteIdentityColumns(tableObject);
			}
		}

		/// <summary>
		/// Uses the same storage as WriteTables and adds FunctionName and IsCallFunction. The
		/// ObjectClass written here decides how the row returns on read, since ReadTables puts
		/// every row not marked TablePart into Registers.
		/// </summary>
		private void WriteRegisters(SyncObject syncObject)
		{
			foreach (var registerObject in syncObject.Registers)
			{
				registerObject.Id = Guid.NewGuid();
				new Insert(_userConnection)
						.Into("SmrSyncObject")
						.Set("Name", Column.Parameter(registerObject.Name))
						.Set("BpmSchema", Column.Parameter(registerObject.BpmSchema))
						.Set("OneCSchema", Column.Parameter(registerObject.OneCSchema))
						.Set("DirectionId", Column.Parameter(registerObject.Direction))
						.Set("IsActive", Column.Parameter(registerObject.IsActive))
						.Set("Id", Column.Parameter(registerObject.Id))
						.Set("FiltersData", Column.Parameter(registerObject.SerializedFilters))
						.Set("ParentLinkColumnName", Column.Parameter(registerObject.ParentLinkColumnName))
						.Set("ObjectClass", Column.Parameter(registerObject.ObjectClass))
						.Set("FunctionName", Column.Parameter(registerObject.Function))
						.Set("IsCallFunction", Column.Parameter(registerObject.IsCallFunction))
						.Set("SyncObjectId", Column.Parameter(syncObject.Id))
						.Set("IsOnlySourceRecords", Column.Parameter(syncObject.IsOnlySourceRecords))
						.Set("UseSignal", Column.Parameter(syncObject.UseSignal))
						.Execute();
				WriteMappings(registerObject);
				WriteRules(registerObject);
				WriteIdentityColumns(registerObject);
			}
		}

		/// <summary>
		/// Each identity column name is stored twice, as ColumnName and as Name, under the owning
		/// table object's Id. Duplicate names in the list produce duplicate rows.
		/// </summary>
		private void WriteIdentityColumns(SyncObject tableObject)
		{
			foreach (var column in tableObject.OneCIdentityColumns)
			{
				new Insert(_userConnection)
					.Into("SmrTablePartIdentityColumn")
					.Set("ColumnName", Column.Parameter(column))
					.Set("SyncObjectId", Column.Parameter(tableObject.Id))
					.Set("Name", Column.Parameter(column))
					.Execute();
			}
		}

		/// <summary>
		/// Rules are stored as their serialized text with no Id of their own; on read, ReadRules
		/// parses that text again through FillRule.
		/// </summary>
		private void WriteRules(SyncObject syncObject)
		{
			foreach (var mappingRule in syncObject.Rules)
			{
				new Insert(_userConnection)
						.Into("SmrMappingRule")
						.Set("Name", Column.Parameter(mappingRule.Name))
						.Set("Data", Column.Parameter(mappingRule.Serialized))
						.Set("IsActive", Column.Parameter(mappingRule.IsActive))
						.Set("SyncObjectId", Column.Parameter(syncObject.Id))
						.Execute();
			}
		}

		/// <summary>
		/// Each mapping gets a new Id before its insert because the constant value row written by
		/// WriteMappingValue refers to it as FieldMappingId. Only mappings of type Const get a
		/// value row.
		/// </summary>
		private void WriteMappings(SyncObject syncObject)
		{
			foreach (var mapping in syncObject.Mappings)
			{
				mapping.Id = Guid.NewGuid();
				new Insert(_userConnection)
						.Into("SmrFieldMapping")
						.Set("Name", Column.Parameter(mapping.Name))
						.Set("Column1C", Column.Parameter(mapping.Column1C))
						.Set("ColumnBpm", Column.Parameter(mapping.ColumnBpm))
						.Set("TypeId", Column.Parameter(mapping.Type))
						.Set("Id", Column.Parameter(mapping.Id))
						.Set("IsActive", Column.Parameter(mapping.IsActive))
						.Set("SyncObjectId", Column.Parameter(syncObject.Id))
						.Set("UseInDeduplication", Column.Parameter(mapping.UseInDeduplication))
						.Set("ColumnType", Column.Parameter(mapping.ColumnType))
						.Set("ColumnReference", Column.Parameter(mapping.ColumnReference))
						.Execute();

				if (mapping.Type == Constants.FieldMappingType.Const)
				{
					WriteMappingValue(mapping);
				}
			}
		}

		private void WriteMappingValue(Mapping mapping)
		{
			// The value lands in one column chosen by the numeric ConstValueType: value n goes to
			// columns[n - 1], so 4 selects columns[3], LookupValue. ReadMappingValues reads it
			// back from reader column n, where column 0 is FieldMappingId and the rest follow this
			// same order, so the array order and the enum numbers must stay aligned. A type value
			// below 1 or above 6 throws IndexOutOfRangeException.
			var columns = new[]
			{
				"TextValue", "IntegerValue", "FloatValue", "LookupValue", "BooleanValue", "DateTimeValue"
			};

			new Insert(_userConnection)
			.Into("SmrFieldMappingValue")
					.Set("ConstValueType", Column.Parameter(mapping.ConstValueType))
					.Set(columns[(int) mapping.ConstValueType - 1], Column.Parameter(mapping.ConstValue))
					.Set("FieldMappingId", Column.Parameter(mapping.Id))
					.Execute();
		}

		/// <summary>
		/// Post processes are linked by SettingId and carry no Id of their own, so settings.Id must
		/// already be set, which Write does before calling this.
		/// </summary>
		private void WritePostProcesses(SyncSetting settings)
		{
			foreach (var process in settings.PostProcesses)
			{
				new Insert(_userConnection)
						.Into("SmrPostProcess")
						.Set("Name", Column.Parameter(process.Name))
						.Set("ProcessSchemaName", Column.Parameter(process.ProcessSchemaName))
						.Set("IsActive", Column.Parameter(process.IsActive))
						.Set("SettingId", Column.Parameter(settings.Id))
						.Execute();
			}
		}

		/// <summary>
		/// Returns null when no setting row has this Id. Otherwise it fills the setting from the
		/// row, then loads the schedule user, the connection, the objects and the post processes,
		/// in that order.
		/// </summary>
		public SyncSetting Read(Guid settingId)
		{
			SyncSetting setting = null;
			var select = new Select(_userConnection)
					.From("Smr1cSyncSetting")
					.Column("Name")
					.Column("ConnectionId")
					.Column("ScheduleIsActive")
					.Column("ScheduleTypeId")
					.Column("HoursInterval")
					.Column("MinuteInterval")
					.Column("StartDailyTime")
					.Column("ScheduleUserId")
					.Column("IntervalStartTime")
					.Column("IntervalEndTime")
				.Where("Id").IsEqual(Column.Parameter(settingId));

			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader dataReader = select.ExecuteReader(dbExecutor))
				{
					if (dataReader.Read())
					{
						var connectionId = dataReader.GetGuid(1);
						// Reader indexes follow the select order above, so adding or moving a
						// column there shifts them. Null schedule fields fall back to defaults:
						// ScheduleType to Guid.Empty, StartDailyTime to 18:00, IntervalStartTime
						// to 06:00 and IntervalEndTime to 21:00.
						setting = new SyncSetting
						{
							Name = dataReader.GetString(0),
							Id = settingId,
							ScheduleIsActive = dataReader.GetBoolean(2),
							ScheduleType = dataReader.IsDBNull(3) ? Guid.Empty : dataReader.GetGuid(3),
							HoursInterval = dataReader.GetInt32(4),
							MinuteInterval = dataReader.GetInt32(5),
							StartDailyTime = dataReader.IsDBNull(6) ? new TimeSpan(18, 0, 0) : (TimeSpan) dataReader.GetValue(6),
							IntervalStartTime = dataReader.IsDBNull(8) ? new TimeSpan(6, 0, 0) : (TimeSpan) dataReader.GetValue(8),
							IntervalEndTime = dataReader.IsDBNull(9) ? new TimeSpan(21, 0, 0) : (TimeSpan) dataReader.GetValue(9)
						};
						// A null ScheduleUserId becomes Guid.Empty, which ReadScheduleUser treats
						// as having no user.
						var userId = dataReader.IsDBNull(7) ? Guid.Empty : dataReader.GetGuid(7);
						ReadScheduleUser(setting, userId);
						ReadConnection(setting, connectionId);
						ReadObjects(setting);
						ReadProcesses(setting);
					}
				}
			}
			return setting;
		}

		private void ReadScheduleUser(SyncSetting setting, Guid userId)
		{
			// The user is looked up only for an active schedule that has a user Id; otherwise
			// setting.User is left untouched. The name comes from the first SysAdminUnit row with
			// that Id.
			if (setting.ScheduleIsActive && userId != Guid.Empty)
			{
				var select = new Select(_userConnection)
						.Top(1)
						.From("SysAdminUnit")
						.Column("Name")
					.Where("Id").IsEqual(Column.Parameter(userId));
				var userName = select.ExecuteScalar<string>();
				setting.User = new User
				{
					Name = userName,
					Id = userId
				};
			}
		}

		private void ReadProcesses(SyncSetting setting)
		{
			// The list is always replaced, so a setting with no post processes ends up with an
			// empty list rather than null.
			setting.PostProcesses = new List<PostProcess>();
			var select = new Select(_userConnection)
					.From("SmrPostProcess")
					.Column("Name")
					.Column("ProcessSchemaName")
					.Column("IsActive")
				.Where("SettingId").IsEqual(Column.Parameter(setting.Id));

			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader dataReader = select.ExecuteReader(dbExecutor))
				{
					while (dataReader.Read())
					{
						var process = new PostProcess
						{
							Name = dataReader.GetString(0),
							ProcessSchemaName = dataReader.GetString(1),
							IsActive = dataReader.GetBoolean(2)
						};
						setting.PostProcesses.Add(process);
					}
				}
			}
		}

		private void ReadObjects(SyncSetting setting)
		{
			setting.SyncObjects = new List<SyncObject>(8);
			// Only rows carrying this SettingId are read here, which are the top-level objects
			// written by WriteObjects. Their table parts and registers are linked by SyncObjectId
			// instead and are loaded through ReadTables.
			var select = new Select(_userConnection)
						.From("SmrSyncObject")
						.Column("Name")
						.Column("BpmSchema")
						.Column("OneCSchema")
						.Column("DirectionId")
						.Column("IsActive")
						.Column("Id")
						.Column("FiltersData")
						.Column("UseSignal")
						.Column("Priority")
						.Column("PostDocument")
						.Column("UseBySection")
						.Column("IsOnlySourceRecords")
					.Where("SettingId").IsEqual(Column.Parameter(setting.Id));
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader dataReader = select.ExecuteReader(dbExecutor))
				{
					while (dataReader.Read())
					{
						var syncObject = new SyncObject
						{
							Name = dataReader.GetString(0),
							BpmSchema = dataReader.GetString(1),
							OneCSchema = dataReader.GetString(2),
							Direction = dataReader.GetGuid(3),
							IsActive = dataReader.GetBoolean(4),
							Id = dataReader.GetGuid(5),
							UseSignal = dataReader.GetBoolean(7),
							Priority = dataReader.GetInt32(8),
							PostDocument = dataReader.GetBoolean(9),
							UseBySection = dataReader.GetBoolean(10),
							IsOnlySourceRecords = dataReader.GetBoolean(11)
						};
						syncObject.SerializedFilters = dataReader.GetString(6);
						setting.SyncObjects.Add(syncObject);
					}
				}
			}
			// The child loads filter with IN over the loaded ids, so they are skipped when no
			// objects were found.
			if (setting.SyncObjects.Count > 0)
			{
				ReadMappings(setting.SyncObjects);
				ReadRules(setting.SyncObjects);
				ReadTables(setting.SyncObjects);
			}
		}

		/// <summary>
		/// Loads one level of children for all the given objects in a single query. Each row is
		/// attached to its parent by SyncObjectId with a linear search, and rows whose parent is
		/// not in the list are dropped. Priority, PostDocument and UseBySection are not read for
		/// children, and the children's own children are not looked up.
		/// </summary>
		private void ReadTables(IList<SyncObject> syncObjects)
		{
			Guid[] syncObjectIds = syncObjects.Select(o => o.Id).ToArray();
			var select = new Select(_userConnection)
					.From("SmrSyncObject")
					.Column("Name")
					.Column("BpmSchema")
					.Column("OneCSchema")
					.Column("DirectionId")
					.Column("IsActive")
					.Column("Id")
					.Column("FiltersData")
					.Column("SyncObjectId")
					.Column("ParentLinkColumnName")
					.Column("ObjectClass")
					.Column("FunctionName")
					.Column("IsCallFunction")
					.Column("IsOnlySourceRecords")
					.Column("UseSignal")
				.Where("SyncObjectId").In(Column.Parameters(syncObjectIds));

			var tableParts = new List<SyncObject>();
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader dataReader = select.ExecuteReader(dbExecutor))
				{
					while (dataReader.Read())
					{
						var syncObjectId = dataReader.GetGuid(7);
						var syncObject = syncObjects.FirstOrDefault(o => o.Id == syncObjectId);
						if (syncObject != null)
						{
							var tableObj = new SyncObject
							{
								Name = dataReader.GetString(0),
								BpmSchema = dataReader.GetString(1),
								OneCSchema = dataReader.GetString(2),
								Direction = dataReader.GetGuid(3),
								IsActive = dataReader.GetBoolean(4),
								Id = dataReader.GetGuid(5),
								ParentLinkColumnName = dataReader.GetString(8),
								ObjectClass = dataReader.GetInt32(9),
								Function = dataReader.GetString(10),
								IsCallFunction = dataReader.GetBoolean(11),
								IsOnlySourceRecords = dataReader.GetBoolean(12),
								UseSignal = dataReader.GetBoolean(13)
							};
							tableObj.SerializedFilters = dataReader.GetString(6);
							// Rows marked TablePart go to TableParts; every other ObjectClass
							// value goes to Registers.
							if (tableObj.ObjectClass == (int)_1C.Metadata.ObjectClass.TablePart)
							{
								syncObject.TableParts.Add(tableObj);
							}
							else
							{
								syncObject.Registers.Add(tableObj);
							}

							// Both kinds are collected in one list so that mappings, rules and
							// identity columns for all children load with one query each.
							tableParts.Add(tableObj);
						}
					}
				}
			}
			if (tableParts.Count > 0)
			{
				ReadMappings(tableParts);
				ReadRules(tableParts);
				ReadIdentityColumns(tableParts);
			}
		}

		/// <summary>
		/// Appends identity column names to the matching table part or register in read order;
		/// names whose owner id is not in the list are skipped.
		/// </summary>
		private void ReadIdentityColumns(List<SyncObject> tableParts)
		{
			Guid[] tableObjectIds = tableParts.Select(o => o.Id).ToArray();
			var select = new Select(_userConnection)
					.From("SmrTablePartIdentityColumn")
					.Column("ColumnName")
					.Column("SyncObjectId")
				.Where("SyncObjectId").In(Column.Parameters(tableObjectIds));
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader dataReader = select.ExecuteReader(dbExecutor))
				{
					while (dataReader.Read())
					{
						var tablePartObjectId = dataReader.GetGuid(1);
						var tablePartObj = tableParts.FirstOrDefault(o => o.Id == tablePartObjectId);
						if (tablePartObj != null)
						{
							var column = dataReader.GetString(0);
							tablePartObj.OneCIdentityColumns.Add(column);
						}

					}
				}
			}
		}

		/// <summary>
		/// Reads rules for all the given objects at once and parses each rule's JSON through
		/// FillRule before attaching it, so malformed Data in any one row makes Json.NET throw and
		/// stops the whole read.
		/// </summary>
		private void ReadRules(IList<SyncObject> syncObjects)
		{
			Guid[] syncObjectIds = syncObjects.Select(o => o.Id).ToArray();
			var select = new Select(_userConnection)
					.From("SmrMappingRule")
					.Column("Name")
					.Column("Data")
					.Column("SyncObjectId")
					.Column("IsActive")
				.Where("SyncObjectId").In(Column.Parameters(syncObjectIds));

			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader dataReader = select.ExecuteReader(dbExecutor))
				{
					while (dataReader.Read())
					{
						var syncObjectId = dataReader.GetGuid(2);
						var syncObject = syncObjects.FirstOrDefault(o => o.Id == syncObjectId);
						if (syncObject != null)
						{
							var name = dataReader.GetString(0);
							var data = dataReader.GetString(1);
							var rule = new Rule
							{
								Name = name,
								Serialized = data,
								IsActive = dataReader.GetBoolean(3)
							};
							FillRule(rule);
							syncObject.Rules.Add(rule);
						}
					}
				}
			}
		}

		/// <summary>
		/// Turns a rule's stored JSON into typed Condition and Statement lists. Each entry's Value
		/// holds whatever Json.NET produced for it, so it is normalized by column type first. A
		/// lookup arrives as an object and is replaced by the Guid in its value property, and a
		/// DateTime arrives as a string and is parsed. A Multitype column is treated like a lookup
		/// only when its multi type is Guid and the value is not null. Other column types keep the
		/// value as deserialized.
		/// </summary>
		private void FillRule(Rule rule)
		{
			var dto = JsonConvert.DeserializeObject<RuleDto>(rule.Serialized);

			var conditionJsons = dto.Conditions;
			foreach (var condition in conditionJsons)
			{
				switch (condition.ColumnType)
				{
					case BaseType.Guid:
						var lookupValue = (Newtonsoft.Json.Linq.JObject) condition.Value;
						// A lookup with no value stays null.
						if (lookupValue != null)
						{
							condition.Value = lookupValue["value"].ToObject<Guid>();
						}
						break;
					case BaseType.DateTime:
						// DateTime.Parse uses the current culture, so the stored string must be in
						// a format that culture accepts.
						condition.Value = DateTime.Parse((string)condition.Value);
						break;
					case BaseType.Multitype:
						if (condition.ColumnMultiType == BaseType.Guid && condition.Value != null)
						{
							var lookupJObject = (Newtonsoft.Json.Linq.JObject) condition.Value;
							condition.Value = lookupJObject["value"].ToObject<Guid>();
						}
						break;
				}
			}
			var statementJsons = dto.Statements;
			foreach (var statementJson in statementJsons)
			{
				switch (statementJson.ColumnType)
				{
					case BaseType.Guid:
						var lookupJObject = (Newtonsoft.Json.Linq.JObject)statementJson.Value;
						if (lookupJObject != null)
						{
							statementJson.Value = lookupJObject["value"].ToObject<Guid>();
						}
						break;
					case BaseType.DateTime:
						statementJson.Value = DateTime.Parse((string)statementJson.Value);
						break;
					case BaseType.Multitype:
						if (statementJson.ColumnMultiType == BaseType.Guid && statementJson.Value != null)
						{
							var multiLookupJObject = (Newtonsoft.Json.Linq.JObject)statementJson.Value;
							statementJson.Value = multiLookupJObject["value"].ToObject<Guid>();
						}
						break;
				}
			}
			// Conditions and Statements are built from the dto entries changed above, so the
			// conversions must run first.
			rule.Conditions = dto.Conditions.Select(c => new Condition(c)).ToList();
			rule.Statements = dto.Statements.Select(s => new Statement(s)).ToList();
		}

		/// <summary>
		/// Reads all mappings for the given objects in one query and attaches each to its owner by
		/// SyncObjectId. It then loads constant values for those same objects. ColumnType is stored
		/// as an integer and cast straight to BaseType.
		/// </summary>
		private void ReadMappings(IList<SyncObject> syncObjects)
		{
			Guid[] syncObjectIds = syncObjects.Select(o => o.Id).ToArray();
			var select = new Select(_userConnection)
					.From("SmrFieldMapping")
					.Column("Name")
					.Column("Column1C")
					.Column("ColumnBpm")
					.Column("TypeId")
					.Column("SyncObjectId")
					.Column("Id")
					.Column("IsActive")
					.Column("UseInDeduplication")
					.Column("ColumnType")
					.Column("ColumnReference")
				.Where("SyncObjectId").In(Column.Parameters(syncObjectIds));
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader dataReader = select.ExecuteReader(dbExecutor))
				{
					while (dataReader.Read())
					{
						var syncObjectId = dataReader.GetGuid(4);
						var syncObject = syncObjects.FirstOrDefault(o => o.Id == syncObjectId);
						if (syncObject != null)
						{
							var mapping = new Mapping
							{
								Name = dataReader.GetString(0),
								Column1C = dataReader.GetString(1),
								ColumnBpm = dataReader.GetString(2),
								Type = dataReader.GetGuid(3),
								Id = dataReader.GetGuid(5),
								IsActive = dataReader.GetBoolean(6),
								UseInDeduplication = dataReader.GetBoolean(7),
								ColumnType = (BaseType)dataReader.GetInt32(8),
								ColumnReference = dataReader.GetString(9)
							};

							syncObject.Mappings.Add(mapping);
						}
					}
				}
			}
			ReadMappingValues(syncObjects);
		}

		private void ReadMappingValues(IList<SyncObject> syncObjects)
		{
			var mappings = syncObjects.SelectMany(o => o.Mappings).ToList();
			Guid[] mappingIds = mappings.Where(m => m.Type == Constants.FieldMappingType.Const)
					.Select(m => m.Id).ToArray();
			// Only Const mappings have value rows. With none, no query runs, which also avoids an
			// empty IN list.
			if (mappingIds.Length == 0)
			{
				return;
			}

			var select = new Select(_userConnection)
					.From("SmrFieldMappingValue")
					.Column("FieldMappingId")
					.Column("TextValue")
					.Column("IntegerValue")
					.Column("FloatValue")
					.Column("LookupValue")
					.Column("BooleanValue")
					.Column("DateTimeValue")
					.Column("ConstValueType")
				.Where("FieldMappingId").In(Column.Parameters(mappingIds));
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader dataReader = select.ExecuteReader(dbExecutor))
				{
					while (dataReader.Read())
					{
						var mappingId = dataReader.GetGuid(0);
						var mapping = mappings.FirstOrDefault(m => m.Id == mappingId);
						if (mapping != null)
						{
							// The stored type doubles as the reader index of the value column,
							// because the select lists FieldMappingId at 0 and the value columns
							// from 1 in WriteMappingValue's order; a stored type of 2, for
							// example, reads column 2, IntegerValue.
							int columnNumber = dataReader.GetInt32(7);
							var valueType = (BaseType)columnNumber;
							mapping.ConstValueType = valueType;
							// A type not handled below still sets ConstValueType but leaves
							// ConstValue as it was.
							switch (valueType)
							{
								case BaseType.String:
									mapping.ConstValue = dataReader.GetString(columnNumber);
									break;
								case BaseType.Integer:
									mapping.ConstValue = dataReader.GetInt32(columnNumber);
									break;
								case BaseType.Double:
									// The float column is read as decimal and converted to double.
									mapping.ConstValue = Convert.ToDouble(dataReader.GetDecimal(columnNumber));
									break;
								case BaseType.Guid:
									mapping.ConstValue = dataReader.GetGuid(columnNumber);
									break;
								case BaseType.Boolean:
									mapping.ConstValue = dataReader.GetBoolean(columnNumber);
									break;
								case BaseType.DateTime:
									mapping.ConstValue = dataReader.GetDateTime(columnNumber);
									break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads only the URL, login and password, and appends a trailing slash to the URL. When no
		/// connection row matches, setting.OneCConnection stays unset.
		/// </summary>
		private void ReadConnection(SyncSetting setting, Guid connectionId)
		{
			var select = new Select(_userConnection)
					.From("Smr1cConnection")
					.Column("WebServiceUrl")
					.Column("Login")
					.Column("Password")
				.Where("Id").IsEqual(Column.Parameter(connectionId));
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader dataReader = select.ExecuteReader(dbExecutor))
				{
					if (dataReader.Read())
					{
						setting.OneCConnection = new OneCConnection
						{
							Id = connectionId,
							Uri = dataReader.GetString(0) + "/",
							Login = dataReader.GetString(1),
							Password = dataReader.GetString(2)
						};
					}
				}
			}
		}
	}
}
