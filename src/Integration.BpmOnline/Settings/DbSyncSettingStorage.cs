/*
 * Saves a sync setting and its tree of child records to platform tables using the Terrasoft query
 * builders, and loads that tree back. Write gives each record a fresh Guid, parents first. It
 * inserts the setting, then each object with its mappings, constant values, rules, table parts,
 * registers and identity columns, and finally the post-processes, so every child row can reference
 * the Id its parent just received. Read runs the other way: it loads the setting row, then the
 * schedule user, connection, objects and post-processes. Object children are fetched in batches
 * with an IN filter on the parent Ids and attached to their parents in memory.
 * GetSyncObjectsForEntity and GetIntegrationByEntityAbility report whether a schema is bound to
 * any active, section-enabled object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Integration.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Terrasoft.Core;
using Terrasoft.Core.DB;

namespace Integration.BpmOnline.Settings
{
	/// <summary>
	/// Хранение объект настроек синхронизации в базе данных.
	/// </summary>
	public class DbSyncSettingStorage
	{
		/// <summary>
		/// Пользовательское подключение.
		/// </summary>
		private readonly UserConnection _userConnection;

		/// <summary>
		/// Создает экземпляр типа не зависимого хранилища данных для настроек синхронизации.
		/// </summary>
		/// <param name="userConnection">Пользовательское подключение.</param>
		public DbSyncSettingStorage(UserConnection userConnection)
		{
			// Stored without a null check and used by every query below.
			_userConnection = userConnection;
		}

		/// <summary>
		/// Записывает в базу данных параметры синхронизации.
		/// </summary>
		/// <param name="settings">Настройки синхронизации.</param>
		public void Write(SyncSetting settings)
		{
			// A new Id is assigned even if settings already has one, so writing the same object
			// twice inserts a second setting. The Id must be set before the insert because the
			// objects and post-processes written below reference it. A new setting always starts
			// with the NotRunning sync status.
			settings.Id = Guid.NewGuid();
			new Insert(_userConnection)
				.Into("Valmevio1cSyncSetting")
				.Set("Id", Column.Parameter(settings.Id))
				.Set("Name", Column.Parameter(settings.Name))
				.Set("ConnectionId", Column.Parameter(settings.OneCConnection.Id))
				.Set("SyncStatusId", Column.Parameter(Constants.SyncStatus.NotRunning)).Execute();
			// Objects are written before post-processes. Each Insert executes at once, and nothing
			// in this class rolls back earlier rows if a later insert throws.
			WriteObjects(settings.Id, settings.SyncObjects.ToArray());
			WritePostProcesses(settings);
		}

		/// <summary>
		/// Записывает в базу данных объекты синхронизации.
		/// </summary>
		/// <param name="settingsId">Идентификатор настроек синхронизации.</param>
		/// <param name="objects">Объект синхронизации.</param>
		public void WriteObjects(Guid settingsId, SyncObject[] objects)
		{
			// Objects are inserted as top-level rows linked through SettingId. Their table parts
			// and registers go into the same table but are linked through SyncObjectId instead.
			foreach (var o in objects)
			{
				// The Id is regenerated and written back to the caller's object, because
				// WriteMappings, WriteRules, WriteTables and WriteRegisters all use o.Id as the
				// parent key.
				o.Id = Guid.NewGuid();
				new Insert(_userConnection)
					.Into("ValmevioSyncObject")
					.Set("Name", Column.Parameter(o.Name))
					.Set("BpmSchema", Column.Parameter(o.BpmSchema))
					.Set("OneCSchema", Column.Parameter(o.OneCSchema))
					.Set("DirectionId", Column.Parameter(o.Direction))
					.Set("IsActive", Column.Parameter(o.IsActive))
					.Set("Id", Column.Parameter(o.Id))
					.Set("FiltersData", Column.Parameter(o.SerializedFilters))
					.Set("UseSignal", Column.Parameter(o.UseSignal))
					.Set("Priority", Column.Parameter(o.Priority))
					.Set("UseBySection", Column.Parameter(o.UseBySection))
					.Set("PostDocument", Column.Parameter(o.PostDocument))
					.Set("IsOnlySourceRecords", Column.Parameter(o.IsOnlySourceRecords))
					.Set("SettingId", Column.Parameter(settingsId)).Execute();
				// Per object, children are written in this order: mappings, rules, table parts,
				// registers. Table parts and registers then write their own mappings, rules and
				// identity columns, but no deeper children.
				WriteMappings(o);
				WriteRules(o);
				WriteTables(o);
				WriteRegisters(o);
			}
		}
		
		/// <summary>
		/// Метод получает список объектов синхронизации из настроек интеграции
		/// </summary>
		/// <param name="schemaName">имя таблицы БД.</param>
		public IList<SyncObjectInSetting> GetSyncObjectsForEntity(string schemaName) {
			// Returns an empty list, never null, when nothing matches; the capacity of 2 is only
			// an initial size.
			IList<SyncObjectInSetting> result = new List<SyncObjectInSetting>(2);
			// Matches BpmSchema exactly against schemaName, keeps only rows that are both active
			// and marked UseBySection, and returns each object Id with its owning setting Id.
			Select selObjectsForEntity = (Select)new Select(_userConnection)
				.Column("Id").Column("SettingId")
				.From("ValmevioSyncObject")
				.Where("BpmSchema").IsEqual(Column.Parameter(schemaName))
				.And("UseBySection").IsEqual(Column.Parameter(true))
				.And("IsActive").IsEqual(Column.Parameter(true));
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection()) {
				using (IDataReader reader = selObjectsForEntity.ExecuteReader(dbExecutor)) {
					while (reader.Read()) {
						var syncObject = new SyncObjectInSetting() {
							SyncObjectId = reader.GetGuid(0),
							SettingId = reader.GetGuid(1)
						};
						result.Add(syncObject);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Метод определяет доступность интеграции с текущей таблицей для выбранной настройки
		/// </summary>
		public bool GetIntegrationByEntityAbility(string schemaName) 
		{
			// Runs the full query from GetSyncObjectsForEntity and only checks whether at least
			// one row came back; no setting is passed in, so schemaName alone decides.
			return GetSyncObjectsForEntity(schemaName).Count > 0;
		}

		/// <summary>
		/// Записывает в базу данных объекты синхронизации (Табличные части, правила, сопоставления).
		/// </summary>
		/// <param name="syncObject">Объект 1С</param>
		private void WriteTables(SyncObject syncObject)
		{
			// Table parts go into the same ValmevioSyncObject table as top-level objects. They are
			// told apart by SyncObjectId, which points at the parent, and by ObjectClass, which
			// ReadTables uses to sort them back into TableParts or Registers.
			foreach (var o in syncObject.TableParts)
			{
				// A fresh Id is set before the insert, since the mappings, rules and identity
				// columns written below reference it.
				o.Id = Guid.NewGuid();
				// IsOnlySourceRecords is taken from the parent object, not from the table part, so
				// every child written here carries its parent's value.
				new Insert(_userConnection)
					.Into("ValmevioSyncObject")
					.Set("Name", Column.Parameter(o.Name))
					.Set("BpmSchema", Column.Parameter(o.BpmSchema))
					.Set("OneCSchema", Column.Parameter(o.OneCSchema))
					.Set("DirectionId", Column.Parameter(o.Direction))
					.Set("IsActive", Column.Parameter(o.IsActive))
					.Set("Id", Column.Parameter(o.Id))
					.Set("FiltersData", Column.Parameter(o.SerializedFilters))
					.Set("ParentLinkColumnName", Column.Parameter(o.ParentLinkColumnName))
					.Set("ObjectClass", Column.Parameter(o.ObjectClass))
					.Set("SyncObjectId", Column.Parameter(syncObject.Id))
					.Set("IsOnlySourceRecords", Column.Parameter(syncObject.IsOnlySourceRecords)).Execute();
				WriteMappings(o);
				WriteRules(o);
				WriteIdentityColumns(o);
			}
		}

		/// <summary>
		/// Выгружает в базу данных объекты регистры синхронизации (Табличные части, правила, сопоставления).
		/// </summary>
		/// <param name="syncObject">Объект 1С</param>
		private void WriteRegisters(SyncObject syncObject)
		{
			// Registers use the same table and parent link as table parts and add the FunctionName
			// and IsCallFunction columns. On read, any child whose ObjectClass is not the
			// table-part class is put back into Registers.
			foreach (var registerObject in syncObject.Registers)
			{
				// The Id is regenerated before the insert so the children written below can
				// reference it.
				registerObject.Id = Guid.NewGuid();
				new Insert(_userConnection)
					.Into("ValmevioSyncObject")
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
					.Set("IsOnlySourceRecords", Column.Parameter(syncObject.IsOnlySourceRecords)).Execute();
				WriteMappings(registerObject);
				WriteRules(registerObject);
				WriteIdentityColumns(registerObject);
			}
		}

		/// <summary>
		/// Выполняет запись колонок идентификации табличной части в базу.
		/// </summary>
		/// <param name="tableObject">Объект 1С.</param>
		private void WriteIdentityColumns(SyncObject tableObject)
		{
			// Writes one row per column name, storing the name as both ColumnName and Name; an
			// empty list writes nothing.
			foreach (string column in tableObject.OneCIdentityColumns)
			{
				new Insert(_userConnection)
					.Into("ValmevioTablePartIdentityColumn")
					.Set("ColumnName", Column.Parameter(column))
					.Set("SyncObjectId", Column.Parameter(tableObject.Id))
					.Set("Name", Column.Parameter(column)).Execute();
			}
		}

		/// <summary>
		/// Выполняет запись правил синхронизации в базу.
		/// </summary>
		/// <param name="syncObject">Объект 1С.</param>
		private void WriteRules(SyncObject syncObject)
		{
			// Only the serialized form of each rule is stored in Data; FillRule rebuilds the
			// parsed Conditions and Statements from it on read. Rules get no explicit Id here.
			foreach (var rule in syncObject.Rules)
			{
				new Insert(_userConnection)
					.Into("ValmevioMappingRule")
					.Set("Name", Column.Parameter(rule.Name))
					.Set("Data", Column.Parameter(rule.Serialized))
					.Set("IsActive", Column.Parameter(rule.IsActive))
					.Set("SyncObjectId", Column.Parameter(syncObject.Id)).Execute();
			}
		}

		/// <summary>
		/// Выполняет запись сопоставления объекта в базу.
		/// </summary>
		/// <param name="syncObject">Объект 1С.</param>
		private void WriteMappings(SyncObject syncObject)
		{
			// Each mapping gets a new Id first, because a constant mapping's value row references
			// it through FieldMappingId.
			foreach (var mapping in syncObject.Mappings)
			{
				mapping.Id = Guid.NewGuid();
				new Insert(_userConnection)
					.Into("ValmevioFieldMapping")
					.Set("Name", Column.Parameter(mapping.Name))
					.Set("Column1C", Column.Parameter(mapping.Column1C))
					.Set("ColumnBpm", Column.Parameter(mapping.ColumnBpm))
					.Set("TypeId", Column.Parameter(mapping.Type))
					.Set("Id", Column.Parameter(mapping.Id))
					.Set("IsActive", Column.Parameter(mapping.IsActive))
					.Set("SyncObjectId", Column.Parameter(syncObject.Id))
					.Set("UseInDeduplication", Column.Parameter(mapping.UseInDeduplication))
					.Set("ColumnType", Column.Parameter(mapping.ColumnType))
					.Set("ColumnReference", Column.Parameter(mapping.ColumnReference)).Execute();
				// Only constant mappings carry a value row; other mapping types are stored in
				// ValmevioFieldMapping alone.
				if (mapping.Type == Constants.FieldMappingType.Const)
				{
					WriteMappingValue(mapping);
				}
			}
		}

		/// <summary>
		/// Выполняет запись констант при сопоставлении в базу.
		/// </summary>
		/// <param name="mapping">Сопоставление.</param>
		private void WriteMappingValue(Mapping mapping)
		{
			// The order of this array is the storage contract. A ConstValueType of n is written
			// into columnNames[n - 1], and ReadMappingValues reads it back from reader column n,
			// which is the same column because column 0 of its select is FieldMappingId. For
			// example, a type value of 1 is written to TextValue and read from column 1,
			// TextValue. Reordering either list breaks the round trip, and a value outside 1 to 6
			// throws IndexOutOfRangeException.
			string[] columnNames =
			{
				"TextValue", "IntegerValue", "FloatValue", "LookupValue", "BooleanValue", "DateTimeValue"
			};
			// ConstValueType is stored alongside the value so the reader knows which of the six
			// columns holds it; the other five are left unset.
			new Insert(_userConnection)
				.Into("ValmevioFieldMappingValue")
				.Set("ConstValueType", Column.Parameter(mapping.ConstValueType))
				.Set(columnNames[(int)mapping.ConstValueType - 1], Column.Parameter(mapping.ConstValue))
				.Set("FieldMappingId", Column.Parameter(mapping.Id)).Execute();
		}

		/// <summary>
		/// Выполняет запись постпроцессов для объектов синхронизации в базу.
		/// </summary>
		/// <param name="settings">Настройки синхронизации.</param>
		private void WritePostProcesses(SyncSetting settings)
		{
			// Post-processes are linked to the setting by SettingId and, unlike objects and
			// mappings, get no explicit Id.
			foreach (var pp in settings.PostProcesses)
			{
				new Insert(_userConnection)
					.Into("ValmevioPostProcess")
					.Set("Name", Column.Parameter(pp.Name))
					.Set("ProcessSchemaName", Column.Parameter(pp.ProcessSchemaName))
					.Set("IsActive", Column.Parameter(pp.IsActive))
					.Set("SettingId", Column.Parameter(settings.Id)).Execute();
			}
		}

		/// <summary>
		/// Выполняет чтение настроек синхронизации из базы.
		/// </summary>
		/// <param name="settingId">Идентификатор настроек синхронизации.</param>
		/// <returns>Объект класса SyncSetting.</returns>
		public SyncSetting Read(Guid settingId)
		{
			// Stays null when no setting row has this Id, so callers must check the result.
			SyncSetting result = null;
			// The reader indexes below follow this column order, from 0 for Name to 9 for
			// IntervalEndTime.
			var select = (Select)new Select(_userConnection)
				.From("Valmevio1cSyncSetting")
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
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					if (reader.Read())
					{
						// Read here but used only later, by ReadConnection.
						Guid connectionId = reader.GetGuid(1);
						// Null schedule columns get defaults: an empty schedule type, an 18:00
						// daily start and a 06:00 to 21:00 interval window. The SqlDataReader
						// casts are reached only for non-null time values and require the executor
						// to return a SQL Server reader; any other reader type throws
						// InvalidCastException.
						result = new SyncSetting
						{
							Name = reader.GetString(0),
							Id = settingId,
							ScheduleIsActive = reader.GetBoolean(2),
							ScheduleType = reader.IsDBNull(3) ? Guid.Empty : reader.GetGuid(3),
							HoursInterval = reader.GetInt32(4),
							MinuteInterval = reader.GetInt32(5),
							StartDailyTime = reader.IsDBNull(6) ? new TimeSpan(18,00,00) : ((SqlDataReader)reader).GetTimeSpan(6),
							IntervalStartTime = reader.IsDBNull(8) ? new TimeSpan(6,00,00) : ((SqlDataReader)reader).GetTimeSpan(8),
							IntervalEndTime = reader.IsDBNull(9) ? new TimeSpan(21,00,00) : ((SqlDataReader)reader).GetTimeSpan(9)							
						};
						// Column 7 is ScheduleUserId; a null becomes Guid.Empty, which
						// ReadScheduleUser treats as no user.
						Guid scheduleUserId = reader.IsDBNull(7) ? Guid.Empty : reader.GetGuid(7);
						// These loads run while the setting reader is still open, each opening its
						// own executor. ReadObjects and ReadProcesses filter on setting.Id, so
						// they must run after the object is built.
						ReadScheduleUser(result, scheduleUserId);
						ReadConnection(result, connectionId);
						ReadObjects(result);
						ReadProcesses(result);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Fills setting.User only when scheduling is active and a user Id is present; otherwise
		/// User is not touched. The name is looked up in SysAdminUnit by that Id.
		/// </summary>
		private void ReadScheduleUser(SyncSetting setting, Guid userId) 
		{
			if (setting.ScheduleIsActive && userId != Guid.Empty)
			{
				var scheduleUserName = ((Select)new Select(_userConnection)
					.Top(1)
					.From("SysAdminUnit")
					.Column("Name")
					.Where("Id").IsEqual(Column.Parameter(userId)))
					.ExecuteScalar<string>();
				setting.User = new User 
				{
					Name = scheduleUserName,
					Id = userId
				};
			}
		}

		/// <summary>
		/// Выполняет чтение постпроцессов из базы..
		/// </summary>
		/// <param name="setting">Настройки синхронизации.</param>
		private void ReadProcesses(SyncSetting setting)
		{
			// The list is always replaced, so a setting with no post-process rows ends up with an
			// empty list rather than null.
			setting.PostProcesses = new List<PostProcess>();
			var select = (Select)new Select(_userConnection)
				.From("ValmevioPostProcess")
				.Column("Name")
				.Column("ProcessSchemaName")
				.Column("IsActive")
				.Where("SettingId").IsEqual(Column.Parameter(setting.Id));
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					while (reader.Read())
					{
						var postProcess = new PostProcess
						{
							Name = reader.GetString(0),
							ProcessSchemaName = reader.GetString(1),
							IsActive = reader.GetBoolean(2)
						};
						setting.PostProcesses.Add(postProcess);
					}
				}
			}
		}

		/// <summary>
		/// Выполняет чтение объектов синхронизации из базы.
		/// </summary>
		/// <param name="setting">Настройки синхронизации.</param>
		private void ReadObjects(SyncSetting setting)
		{
			// Only rows with this SettingId are top-level objects. Table parts and registers are
			// inserted without SettingId, so ReadTables finds them through SyncObjectId.
			setting.SyncObjects = new List<SyncObject>(8);
			var select = (Select)new Select(_userConnection)
				.From("ValmevioSyncObject")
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
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					while (reader.Read())
					{
						// Reader indexes follow the select's column order, not the order of this
						// initializer; FiltersData is column 6 although it is assigned last.
						var syncObject = new SyncObject
						{
							Name = reader.GetString(0),
							BpmSchema = reader.GetString(1),
							OneCSchema = reader.GetString(2),
							Direction = reader.GetGuid(3),
							IsActive = reader.GetBoolean(4),
							Id = reader.GetGuid(5),
							UseSignal = reader.GetBoolean(7),
							Priority = reader.GetInt32(8),
							PostDocument = reader.GetBoolean(9),
							UseBySection = reader.GetBoolean(10),
							IsOnlySourceRecords = reader.GetBoolean(11),
							SerializedFilters = reader.GetString(6)
						};
						setting.SyncObjects.Add(syncObject);
					}
				}
			}
			// Stops early when there are no objects, so the batched IN queries below never run
			// with an empty Id list.
			if (setting.SyncObjects.Count <= 0)
			{
				return;
			}
			// Mappings and rules are loaded before ReadTables adds children, so these calls cover
			// only top-level objects; ReadTables then loads the children's own mappings and rules.
			ReadMappings(setting.SyncObjects);
			ReadRules(setting.SyncObjects);
			ReadTables(setting.SyncObjects);
		}

		/// <summary>
		/// Выполняет чтение табличных частей из базы.
		/// </summary>
		/// <param name="syncObjects">Объекты синхронизации.</param>
		private void ReadTables(IList<SyncObject> syncObjects)
		{
			// Loads every child row of all the given objects in one query and attaches each to its
			// parent by matching SyncObjectId.
			var ids = syncObjects.Select(o => o.Id).ToArray();
			var select = (Select)new Select(_userConnection)
				.From("ValmevioSyncObject")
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
				.Where("SyncObjectId").In(Column.Parameters(ids));
			var tables = new List<SyncObject>();
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					while (reader.Read())
					{
						// Each row does a linear search over the parents; a row whose parent is
						// not in the list is skipped.
						var syncObjectId = reader.GetGuid(7);
						var syncObject = syncObjects.FirstOrDefault(o => o.Id == syncObjectId);
						if (syncObject != null)
						{
							var table = new SyncObject
							{
								Name = reader.GetString(0),
								BpmSchema = reader.GetString(1),
								OneCSchema = reader.GetString(2),
								Direction = reader.GetGuid(3),
								IsActive = reader.GetBoolean(4),
								Id = reader.GetGuid(5),
								SerializedFilters = reader.GetString(6),
								ParentLinkColumnName = reader.GetString(8),
								ObjectClass = reader.GetInt32(9),
								Function = reader.GetString(10),
								IsCallFunction = reader.GetBoolean(11),
								IsOnlySourceRecords = reader.GetBoolean(12)
							};
							// ObjectClass decides the list: the table-part class goes into
							// TableParts and every other value into Registers. This mirrors
							// WriteTables and WriteRegisters, which both write ObjectClass.
							if (table.ObjectClass == (int)_1C.Metadata.ObjectClass.TablePart)
							{
								syncObject.TableParts.Add(table);
							}
							else 
							{
								syncObject.Registers.Add(table);
							}
							// Children are collected separately so their mappings, rules and
							// identity columns can each be loaded in one batch.
							tables.Add(table);
						}
					}
				}
			}
			// Skips the batch loads when no object has children, which avoids an IN with no Ids.
			// Children of children are not loaded.
			if (tables.Count <= 0)
			{
				return;
			}
			ReadMappings(tables);
			ReadRules(tables);
			ReadIdentityColumns(tables);
		}

		/// <summary>
		/// Выполняет чтение колонок идентификации табличной части из базы.
		/// </summary>
		/// <param name="tableParts">Табличные части.</param>
		private void ReadIdentityColumns(List<SyncObject> tableParts)
		{
			// Identity columns are appended in row order to the matching child's
			// OneCIdentityColumns; rows with no matching child are ignored.
			var ids = tableParts.Select(o => o.Id).ToArray();
			var select = (Select)new Select(_userConnection)
				.From("ValmevioTablePartIdentityColumn")
				.Column("ColumnName")
				.Column("SyncObjectId")
				.Where("SyncObjectId").In(Column.Parameters(ids));
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					while (reader.Read())
					{
						var tablePartObjectId = reader.GetGuid(1);
						var tablePartObject = tableParts.FirstOrDefault(o => o.Id == tablePartObjectId);
						if (tablePartObject != null)
						{
							var columnName = reader.GetString(0);
							tablePartObject.OneCIdentityColumns.Add(columnName);
						}
					}
				}
			}
		}

		/// <summary>
		/// Выполняет чтение правил из базы.
		/// </summary>
		/// <param name="syncObjects">Объекты синхронизации.</param>
		private void ReadRules(IList<SyncObject> syncObjects)
		{
			// One query covers all the given objects. Each rule row is parsed by FillRule before
			// it is added, so an unparsable Data value throws during Read.
			var ids = syncObjects.Select(o => o.Id).ToArray();
			var select = (Select)new Select(_userConnection)
				.From("ValmevioMappingRule")
				.Column("Name")
				.Column("Data")
				.Column("SyncObjectId")
				.Column("IsActive")
				.Where("SyncObjectId").In(Column.Parameters(ids));
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					while (reader.Read())
					{
						var syncObjectId = reader.GetGuid(2);
						var syncObject = syncObjects.FirstOrDefault(o => o.Id == syncObjectId);
						if (syncObject != null)
						{
							var ruleName = reader.GetString(0);
							var serializedRule = reader.GetString(1);
							var rule = new Rule
							{
								Name = ruleName,
								Serialized = serializedRule,
								IsActive = reader.GetBoolean(3)
							};
							FillRule(rule);
							syncObject.Rules.Add(rule);
						}
					}
				}
			}
		}

		/// <summary>
		/// Выполняет конвертацию типов для GUID и DateTime.
		/// </summary>
		/// <param name="rule">Правило синхронизации.</param>
		private void FillRule(Rule rule)
		{
			// Data is deserialized a second time into a full Rule only to take its Conditions and
			// Statements; Name and IsActive stay as read from the columns.
			var fullRule = JsonConvert.DeserializeObject<Rule>(rule.Serialized);
			foreach (var c in fullRule.Conditions)
			{
				switch (c.ColumnType)
				{
					case BaseType.Lookup:
						{
							// The lookup value arrives as a JObject whose value property holds the
							// identifier, and it is converted to a Guid here; a null value stays
							// null.
							var jobj = (JObject) c.Value;
							if (jobj != null)
							{
								c.Value = jobj["value"].ToObject<Guid>();
							}
							break;
						}
					case BaseType.DateTime:
						// Date values arrive as strings and are parsed with DateTime.Parse, which
						// uses the current culture; a null or non-string value throws.
						c.Value = DateTime.Parse((string) c.Value);
						break;
				}
			}
			// Statements get the same Lookup and DateTime conversion as conditions; other column
			// types keep the value JSON.NET produced.
			foreach (var c in fullRule.Statements)
			{
				switch (c.ColumnType)
				{
					case BaseType.Lookup:
						{
							var jobj = (JObject) c.Value;
							if (jobj != null)
							{
								c.Value = jobj["value"].ToObject<Guid>();
							}
							break;
						}
					case BaseType.DateTime:
						c.Value = DateTime.Parse((string) c.Value);
						break;
				}
			}
			// Only the converted lists are copied back onto the rule built from the columns.
			rule.Conditions = fullRule.Conditions;
			rule.Statements = fullRule.Statements;
		}

		/// <summary>
		/// Выполняет чтение сопоставлений из базы.
		/// </summary>
		/// <param name="syncObjects">Объекты синхронизации.</param>
		private void ReadMappings(IList<SyncObject> syncObjects)
		{
			// Mapping fields are read by position: SyncObjectId is column 4, and the stored
			// ColumnType integer is cast straight to BaseType.
			var ids = syncObjects.Select(o => o.Id).ToArray();
			var select = (Select)new Select(_userConnection)
				.From("ValmevioFieldMapping")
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
				.Where("SyncObjectId").In(Column.Parameters(ids));
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					while (reader.Read())
					{
						var syncObjectId = reader.GetGuid(4);
						var syncObject = syncObjects.FirstOrDefault(o => o.Id == syncObjectId);
						if (syncObject != null)
						{
							var mapping = new Mapping
							{
								Name = reader.GetString(0),
								Column1C = reader.GetString(1),
								ColumnBpm = reader.GetString(2),
								Type = reader.GetGuid(3),
								Id = reader.GetGuid(5),
								IsActive = reader.GetBoolean(6),
								UseInDeduplication = reader.GetBoolean(7),
								ColumnType = (BaseType)reader.GetInt32(8),
								ColumnReference = reader.GetString(9)
							};
							syncObject.Mappings.Add(mapping);
						}
					}
				}
			}
			// Called even when no mapping was found; ReadMappingValues returns early in that case.
			ReadMappingValues(syncObjects);
		}

		/// <summary>
		/// Выполняет чтение констант по сопоставлениям из базы.
		/// </summary>
		/// <param name="syncObjects">Объекты синхронизации.</param>
		private void ReadMappingValues(IList<SyncObject> syncObjects)
		{
			var allMappings = syncObjects.SelectMany(o => o.Mappings).ToList();
			// Only constant mappings have value rows; with none, no query runs.
			var ids = allMappings.Where(m => m.Type == Constants.FieldMappingType.Const).Select(m => m.Id).ToArray();
			if (ids.Length == 0)
			{
				return;
			}
			var select = (Select)new Select(_userConnection)
				.From("ValmevioFieldMappingValue")
				.Column("FieldMappingId")
				.Column("TextValue")
				.Column("IntegerValue")
				.Column("FloatValue")
				.Column("LookupValue")
				.Column("BooleanValue")
				.Column("DateTimeValue")
				.Column("ConstValueType")
				.Where("FieldMappingId").In(Column.Parameters(ids));
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					while (reader.Read())
					{
						var mappingId = reader.GetGuid(0);
						var mapping = allMappings.FirstOrDefault(m => m.Id == mappingId);
						if (mapping != null)
						{
							// ConstValueType doubles as the reader column index. The select lists
							// FieldMappingId first, then the six value columns in the same order
							// as WriteMappingValue's array, so type n is read from column n. For
							// example, a stored type of 3 reads column 3, FloatValue, whose
							// decimal is converted to double.
							var constValueType = reader.GetInt32(7);
							var valueType = (BaseType)constValueType;
							mapping.ConstValueType = valueType;
							// A type not listed here leaves ConstValue unset, while ConstValueType
							// is still assigned.
							switch (valueType)
							{
								case BaseType.Text:
									mapping.ConstValue = reader.GetString(constValueType);
									break;
								case BaseType.Integer:
									mapping.ConstValue = reader.GetInt32(constValueType);
									break;
								case BaseType.Float:
									mapping.ConstValue = Convert.ToDouble(reader.GetDecimal(constValueType));
									break;
								case BaseType.Lookup:
									mapping.ConstValue = reader.GetGuid(constValueType);
									break;
								case BaseType.Bool:
									mapping.ConstValue = reader.GetBoolean(constValueType);
									break;
								case BaseType.DateTime:
									mapping.ConstValue = reader.GetDateTime(constValueType);
									break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Выполняет чтение подключения к 1С из базы.
		/// </summary>
		/// <param name="setting">Настройки подключения к 1С.</param>
		/// <param name="connectionId">Идентификатор подключения к 1С.</param>
		private void ReadConnection(SyncSetting setting, Guid connectionId)
		{
			// Reads the 1C web service address and credentials for the setting's connection; when
			// no row matches, OneCConnection is left unset.
			var select = (Select)new Select(_userConnection)	
				.From("Valmevio1cConnection")
				.Column("WebServiceUrl")
				.Column("Login")
				.Column("Password")
				.Where("Id")
				.IsEqual(Column.Parameter(connectionId));
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader reader = select.ExecuteReader(dbExecutor))
				{
					if (reader.Read())
					{
						// A slash is appended to the stored address, so a value ending in ws
						// becomes ws/, and a value already ending in a slash gets a second one.
						setting.OneCConnection = new OneCConnection
						{
							Id = connectionId,
							Uri = reader.GetString(0) + "/",
							Login = reader.GetString(1),
							Password = reader.GetString(2)
						};
					}
				}
			}
		}
	}
}
