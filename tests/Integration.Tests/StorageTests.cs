/*
 * Exercises the BPMSoft-side storage against a TestDatabase created for each test. It covers
 * settings import and export through SyncSettingSerializer and DbSyncSettingStorage, the
 * SyncHistory links between 1C and BPMSoft ids, the database Logger, and the history cleanup that
 * BpmSystem.Prepare sets up. The constructor inserts one Smr1cConnection row under the fixed
 * ConnectionId, and the exported setting is expected to carry that row's URL. Dispose releases the
 * database.
 */
using System;
using System.IO;
using System.Linq;
using Integration.BpmCrm;
using Integration.BpmCrm.Settings;
using Integration.Core;
using Integration._1C;
using Xunit;
using BpmMetadata = Integration.BpmCrm.Metadata.Metadata;
using Mapping = Integration.BpmCrm.Settings.Mapping;
using Rule = Integration.BpmCrm.Settings.Rule;

namespace Integration.Tests
{
	public class StorageTests : IDisposable
	{
		/// <summary>
		/// Public so that SyncTests stores its connection row under the same id.
		/// </summary>
		public static readonly Guid ConnectionId = Guid.Parse("5d2a4c0e-8f1b-4e6a-9c3d-1a2b3c4d5e6f");
		private readonly TestDatabase _db = new TestDatabase();

		public StorageTests()
		{
			// The stored URL has no trailing slash, and the export check below expects one to be
			// added.
			_db.Execute("INSERT INTO \"Smr1cConnection\" (\"Id\", \"WebServiceUrl\", \"Login\", \"Password\") VALUES (@p0, 'http://127.0.0.1:1/odata', 'u', 'p')", ConnectionId);
		}

		public void Dispose()
		{
			_db.Dispose();
		}

		[Fact]
		public void SettingsImportAddObjectsAndExport()
		{
			var serializer = new SyncSettingSerializer();
			var storage = new DbSyncSettingStorage(_db.UserConnection);
			var setting = serializer.Deserealize(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
			var accounts = setting.SyncObjects.Single(o => o.Name == "Контрагенты");
			var guid = Guid.NewGuid();
			// One constant for each value kind the storage keeps. Integer is given as long and
			// Guid as a string; the read-back check expects them as int and Guid.
			var constants = new (BaseType Type, object Value)[] { (BaseType.String, "т"), (BaseType.Integer, 7L), (BaseType.Double, 2.5),
				(BaseType.Guid, guid.ToString()), (BaseType.Boolean, true), (BaseType.DateTime, new DateTime(2026, 1, 2)) };
			foreach (var constant in constants)
			{
				// Each mapping is named after its value kind so the check can find it again; the
				// empty Column1C and ColumnReference go with a Const mapping.
				accounts.Mappings.Add(new Mapping { Name = constant.Type.ToString(), Column1C = "", ColumnBpm = "Category", ColumnReference = "", IsActive = true,
					Type = Constants.FieldMappingType.Const, ConstValueType = constant.Type, ConstValue = constant.Value });
			}
			// The condition value is an object holding value and displayValue, and reading keeps
			// only the value, parsed to a Guid. The first statement's text reads back as a
			// DateTime, and the null statement stays null.
			accounts.Rules.Add(new Rule { Name = "lookup", IsActive = true, Serialized =
				"{\"Conditions\":[{\"Column\":\"ОсновнойТовар_Key\",\"ColumnType\":4,\"ComparisonType\":2,\"Value\":{\"value\":\"" + guid + "\",\"displayValue\":\"Стол\"}}]," +
				"\"Statements\":[{\"Column\":\"Category\",\"Value\":\"2026-05-01 00:00:00\",\"ColumnType\":6},{\"Column\":\"MainProductId\",\"Value\":null,\"ColumnType\":4}]}" });

			storage.Write(setting);
			// WriteObjects adds to the setting with this id rather than replacing its objects, as
			// the name comparison below shows with the added "Ещё".
			storage.WriteObjects(setting.Id, serializer.DeserealizeObjects(
				"[{\"Name\":\"Ещё\",\"IsActive\":false,\"BpmSchema\":\"Product\",\"OneCSchema\":\"Catalog_Номенклатура\",\"Direction\":\"" + Constants.Direction.BpmToOneC +
				"\",\"SerializedFilters\":\"\",\"Mappings\":[],\"Rules\":[],\"Priority\":3,\"PostDocument\":true}]"));
			// The exported setting is read from storage, serialized to a stream, and then parsed
			// again.
			var exported = serializer.Deserealize(new StreamReader(serializer.Serialize(storage.Read(setting.Id))).ReadToEnd());

			Assert.Equal(setting.SyncObjects.Select(o => o.Name).Append("Ещё").OrderBy(n => n), exported.SyncObjects.Select(o => o.Name).OrderBy(n => n));
			Assert.Equal("http://127.0.0.1:1/odata/", exported.OneCConnection.Uri);
			Assert.Equal("SmrAfterSync1CProcess", exported.PostProcesses.Single().ProcessSchemaName);
			var read = storage.Read(setting.Id);
			var readAccounts = read.SyncObjects.Single(o => o.Name == "Контрагенты");
			// The Integer constant, written as 7L, is expected back as the int 7, and the Guid
			// string is expected back as a Guid.
			Assert.Equal(new object[] { "т", 7, 2.5, guid, true, new DateTime(2026, 1, 2) },
				constants.Select(c => readAccounts.Mappings.Single(m => m.Name == c.Type.ToString()).ConstValue));
			// Only the Guid survives from the condition's value object; the display text is not
			// part of Value.
			Assert.Equal(guid, readAccounts.Rules.Single(r => r.Name == "lookup").Conditions[0].Value);
			Assert.Equal(new DateTime(2026, 5, 1), readAccounts.Rules.Single(r => r.Name == "lookup").Statements[0].Value);
			Assert.Equal("Без ИНН", readAccounts.Rules.Single(r => r.Name == "Нет ИНН").Statements[0].Value);
			Assert.Equal(BPMSoft.Core.Entities.FilterComparisonType.Equal, readAccounts.Filters.Items["DeletionMark"].ComparisonType);
			var products = read.SyncObjects.Single(o => o.Name == "Номенклатура");
			var prices = products.Registers.Single();
			Assert.Equal(("SliceLast", true, 2), (prices.Function, prices.IsCallFunction, prices.OneCIdentityColumns.Count));
			var lines = read.SyncObjects.Single(o => o.Name == "Заказы клиентов").TableParts.Single();
			Assert.Equal(("OrderId", 3), (lines.ParentLinkColumnName, lines.Mappings.Count));
			Assert.True(read.SyncObjects.Single(o => o.Name == "Контрагенты в 1С").IsOnlySourceRecords);
			var added = read.SyncObjects.Single(o => o.Name == "Ещё");
			Assert.Equal((3, true), (added.Priority, added.PostDocument));
			Assert.Null(readAccounts.Rules.Single(r => r.Name == "lookup").Statements[1].Value);
			Assert.True(storage.GetIntegrationByEntityAbility("Account"));
			Assert.False(storage.GetIntegrationByEntityAbility("Product"));
		}

		[Fact]
		public void SyncHistoryLinksRecordsBothWays()
		{
			var bpm = new BpmSystem(_db.UserConnection, new ListLogger());
			// No client is given: only the connection id is needed for history, and it is stored
			// as RemoteStorageId.
			var oneC = new OneCSystem(ConnectionId.ToString(), null, new ListLogger());
			var account = new BpmMetadata(_db.UserConnection.EntitySchemaManager).GetSchemaByName("Account");
			var catalog = CoreTests.MakeSchema("Catalog_Контрагенты");
			string oneCId = Guid.NewGuid().ToString(), bpmId = Guid.NewGuid().ToString();

			// A single Add writes one row, with the BPMSoft id as LocalId and the 1C id as
			// RemoteId. A fresh SyncHistory can then look the link up from either side.
			new SyncHistory(_db.UserConnection).Add(oneCId, bpmId, catalog, oneC, account, bpm);
			var history = new SyncHistory(_db.UserConnection);

			Assert.Equal(bpmId, history.GetTargetId(oneCId, catalog, oneC, bpm));
			Assert.Equal(oneCId, history.GetTargetId(bpmId, account, bpm, oneC));
			// The same 1C id under a different 1C schema finds nothing, so lookups match on the
			// schema as well as the id.
			Assert.Null(history.GetTargetId(oneCId, CoreTests.MakeSchema("Catalog_Другой"), oneC, bpm));
			Assert.Equal(new object[] { bpmId, oneCId, "Account", "Catalog_Контрагенты", ConnectionId.ToString() },
				_db.Rows("SELECT \"LocalId\", \"RemoteId\", \"LocalSchema\", \"RemoteSchema\", \"RemoteStorageId\" FROM \"SmrSyncHistory\"").Single());
		}

		[Fact]
		public void LoggerWritesNumberedLinesAndCleansItsSetting()
		{
			Guid setting = Guid.NewGuid(), other = Guid.NewGuid();
			// A line for another setting, which Clean must leave in place.
			new Logger(_db.UserConnection, other).LogInformation("other");
			var logger = new Logger(_db.UserConnection, setting);
			logger.LogInformation("first");
			logger.LogError("second");

			// Read before Clean. Numbering starts at 0 for this setting even though a line for the
			// other setting was written first.
			var lines = _db.Rows("SELECT \"Number\", \"Message\", \"TypeId\" FROM \"Smr1cLog\" WHERE \"SettingId\" = @p0 ORDER BY \"Number\"", setting);
			// Clean removes this setting's lines only; the last assertion shows the other
			// setting's line still there.
			new Logger(_db.UserConnection, setting).Clean();

			Assert.Equal(new object[] { 0, "first", Constants.Logger.MessageType }, lines[0]);
			Assert.Equal(new object[] { 1, "second", Constants.Logger.ErrorType }, lines[1]);
			Assert.Equal(new object[] { "other" }, _db.Rows("SELECT \"Message\" FROM \"Smr1cLog\"").Select(r => r[0]));
		}

		[Fact]
		public void PreparedTableDropsHistoryOfDeletedRecords()
		{
			Guid kept = Guid.NewGuid(), deleted = Guid.NewGuid();
			_db.Execute("INSERT INTO \"Account\" (\"Id\", \"Name\") VALUES (@p0, 'kept'), (@p1, 'deleted')", kept, deleted);
			// Three history rows: one for the kept Account, one for the deleted Account, and one
			// for the deleted id under another schema.
			_db.Execute("INSERT INTO \"SmrSyncHistory\" (\"LocalId\", \"LocalSchema\", \"RemoteId\") VALUES (@p0, 'Account', 'a'), (@p1, 'Account', 'b'), (@p1, 'Order', 'c')",
				kept.ToString(), deleted.ToString());

			// Prepare runs before the delete. The expected result shows that deleting the Account
			// afterwards removes only that id's Account history row ("b") and keeps "c".
			new BpmSystem(_db.UserConnection, new ListLogger()).Prepare(new BpmMetadata(_db.UserConnection.EntitySchemaManager).GetSchemaByName("Account"));
			_db.Execute("DELETE FROM \"Account\" WHERE \"Id\" = @p0", deleted);

			Assert.Equal(new object[] { "a", "c" }, _db.Rows("SELECT \"RemoteId\" FROM \"SmrSyncHistory\" ORDER BY 1").Select(r => r[0]));
		}
	}
}
