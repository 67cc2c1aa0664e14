using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using BPMSoft.Core;
using BPMSoft.Core.Entities;
using BPMSoft.Core.Scheduler;
using BPMSoft.Messaging.Common;
using Integration.BpmCrm;
using Integration.BpmCrm.Settings;
using Integration.Core;
using Integration.Odata;
using Newtonsoft.Json.Linq;
using Quartz;
using Xunit;
using IntegrationRunner = Integration.BpmCrm.IntegrationRunner;
using OneCMetadata = Integration._1C.Metadata.Metadata;

namespace Integration.Tests
{
	/// <summary>The jobs, through the package's entry classes as example/ joins them, against both stand-ins.</summary>
	public class SyncTests : IDisposable
	{
		/// <summary>
		/// Shares StorageTests' id so both classes store the connection row the same way.
		/// </summary>
		private static readonly Guid ConnectionId = StorageTests.ConnectionId;
		private readonly TestDatabase _db = new TestDatabase();
		private readonly TestOneC _oneC = new TestOneC();
		/// <summary>
		/// Collects the messages a run sends to the channel; the progress test parses them.
		/// </summary>
		private readonly RecordingChannel _channel = new RecordingChannel();
		/// <summary>
		/// Names of the processes whose handlers ran, in the order they finished.
		/// </summary>
		private readonly List<string> _processes = new List<string>();
		private readonly UserConnection _userConnection;
		private readonly Guid _settingId;

		public SyncTests()
		{
			_db.Execute("INSERT INTO \"Smr1cConnection\" (\"Id\", \"WebServiceUrl\", \"Login\", \"Password\") VALUES (@p0, @p1, @p2, @p3)",
				ConnectionId, _oneC.Url, TestOneC.User, TestOneC.Password);
			_userConnection = _db.UserConnection;
			// The handler starts a full run for the setting id it receives and records "sync" only
			// after that run returns.
			_userConnection.ProcessEngine.ProcessExecutor.Register("SmrSync1CProcess", (connection, parameters) =>
			{
				new IntegrationRunner(connection).Run((Guid)parameters["SyncSettingId"], false);
				_processes.Add("sync");
			});
			_userConnection.ProcessEngine.ProcessExecutor.Register("SmrAfterSync1CProcess", (connection, parameters) => _processes.Add("after"));
			// The channel stays registered under "tests" in the shared MsgChannelManager instance
			// until Dispose removes it.
			MsgChannelManager.Instance.Channels["tests"] = _channel;
			// settings.json is written as the setting for each test, and its id is kept for Run.
			var setting = new SyncSettingSerializer().Deserealize(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
			new DbSyncSettingStorage(_userConnection).Write(setting);
			_settingId = setting.Id;
		}

		public void Dispose()
		{
			MsgChannelManager.Instance.Channels.Remove("tests");
			_oneC.Dispose();
			_db.Dispose();
		}

		/// <summary>
		/// Runs the stored setting directly, without going through the sync process.
		/// </summary>
		private RunResult Run()
		{
			return new IntegrationRunner(_userConnection).Run(_settingId, false);
		}

		/// <summary>
		/// Rows are keyed by Code: Code, Id, Name, Source, Category and the Code of the
		/// MainProductId product (null when there is none). ToDictionary throws on a repeated code,
		/// so a run that duplicates an account fails the test.
		/// </summary>
		private Dictionary<string, object[]> Accounts()
		{
			return _db.Rows("SELECT a.\"Code\", a.\"Id\", a.\"Name\", a.\"Source\", a.\"Category\", p.\"Code\" FROM \"Account\" a LEFT JOIN \"Product\" p ON p.\"Id\" = a.\"MainProductId\"")
				.ToDictionary(r => (string)r[0]);
		}

		/// <summary>
		/// Changes a record in 1C outside the sync, so the next run has a change to bring over.
		/// </summary>
		private void Patch1C(string path, object body)
		{
			new Client(_oneC.HttpClient()).UpdateEntry(path + "?$format=json", JObject.FromObject(body).ToObject<Dictionary<string, object>>());
		}

		/// <summary>
		/// Returns a deep copy of the single matching record, or null when none matches.
		/// SingleOrDefault throws if more than one record matches.
		/// </summary>
		private JObject OneCRecord(string set, Func<JObject, bool> match)
		{
			return (JObject)_oneC.Server[set].SingleOrDefault(match)?.DeepClone();
		}

		[Fact]
		public void MetadataIsLoadedFrom1CAndKeptInBpmSoft()
		{
			var connection = new OneCConnectionStorage(_userConnection).Load(ConnectionId);
			var httpClient = new HttpClient(new Uri(connection.Uri), new NetworkCredential(connection.Login, connection.Password));
			// The HTTP client is built from the stored connection row, so Load reaches TestOneC
			// with the URL and credentials inserted in the constructor.
			new MetadataStorage(_userConnection).Store(OneCMetadata.Load(httpClient), ConnectionId);

			var metadata = new MetadataStorage(_userConnection).Load(ConnectionId);

			Assert.Equal(new[] { "Catalog_Номенклатура", "Catalog_Контрагенты", "Document_ЗаказКлиента" }, metadata.AllCatalogsAndDocuments().Select(s => s.Name));
			Assert.Equal("Товары", metadata.GetTableSchemes("Document_ЗаказКлиента").Single().Item1.DisplayName);
			// Storing metadata is expected to set IsMetadataLoaded on the connection row.
			Assert.Equal(true, _db.Scalar("SELECT \"IsMetadataLoaded\" FROM \"Smr1cConnection\""));
		}

		[Fact]
		public void RunBrings1CRecordsIntoBpmSoftAndUpdatesThemNextTime()
		{
			// A BPMSoft account with the same code as a 1C counterparty. After the run it keeps
			// this Id but takes the 1C name, and only three accounts exist.
			var twin = Guid.NewGuid();
			_db.Execute("INSERT INTO \"Account\" (\"Id\", \"Name\", \"Code\") VALUES (@p0, 'Лютиков (CRM)', 'К-003')", twin);

			var first = Run();
			var accounts = Accounts();
			// Each order as its number, its account code and its lines joined as code x quantity,
			// sorted by product code.
			var orders = _db.Rows("SELECT o.\"Number\", a.\"Code\", (SELECT string_agg(p.\"Code\" || 'x' || op.\"Quantity\", ',' ORDER BY p.\"Code\") FROM \"OrderProduct\" op " +
				"JOIN \"Product\" p ON p.\"Id\" = op.\"ProductId\" WHERE op.\"OrderId\" = o.\"Id\") FROM \"Order\" o JOIN \"Account\" a ON a.\"Id\" = o.\"AccountId\" ORDER BY 1");
			var prices = _db.Rows("SELECT p.\"Code\", pp.\"Price\" FROM \"ProductPrice\" pp JOIN \"Product\" p ON p.\"Id\" = pp.\"ProductId\" ORDER BY 1");
			// The second run must update the existing account. The final counts stay at 3
			// accounts, 2 orders, 3 lines and 3 prices.
			Patch1C("Catalog_Контрагенты(guid'c1000000-0000-4000-8000-000000000001')", new { Description = "ООО Ромашка и партнёры" });
			var second = Run();

			Assert.True(first.IsSuccess && second.IsSuccess);
			Assert.Equal(new[] { "К-001", "К-002", "К-003" }, accounts.Keys.OrderBy(k => k));
			// Skip(2) drops Code and Id, leaving Name, Source, Category and product code; only the
			// second account gets the category set by the rule.
			Assert.Equal(new object[] { "ООО Ромашка", "1С", "", "00-001" }, accounts["К-001"].Skip(2));
			Assert.Equal(new object[] { "АО Василёк", "1С", "Без ИНН", "00-002" }, accounts["К-002"].Skip(2));
			Assert.Equal(new object[] { twin, "ИП Лютиков" }, accounts["К-003"].Skip(1).Take(2));
			Assert.Equal(new object[] { "ЗК-0001", "К-001", "00-001x2,00-002x1" }, orders[0]);
			Assert.Equal(new object[] { "ЗК-0002", "К-002", "00-003x1" }, orders[1]);
			Assert.Equal(new object[] { 10000m, 5000m, 12000m }, prices.Select(p => p[1]));
			Assert.Equal("ООО Ромашка и партнёры", Accounts()["К-001"][2]);
			Assert.Equal(new object[] { 3L, 2L, 3L, 3L }, _db.Rows("SELECT (SELECT count(*) FROM \"Account\"), (SELECT count(*) FROM \"Order\"), " +
				"(SELECT count(*) FROM \"OrderProduct\"), (SELECT count(*) FROM \"ProductPrice\")").Single());
		}

		[Fact]
		public void RunByEntityUpdatesOnlyThatRecord()
		{
			Run();
			Patch1C("Catalog_Контрагенты(guid'c1000000-0000-4000-8000-000000000001')", new { Description = "Ромашка-2" });
			Patch1C("Catalog_Контрагенты(guid'c1000000-0000-4000-8000-000000000002')", new { Description = "Василёк-2" });

			// RunByEntity takes a BPMSoft schema name and a record Id. Both counterparties were
			// changed in 1C, but only К-001 is updated.
			var result = new IntegrationRunner(_userConnection).RunByEntity("Account", (Guid)Accounts()["К-001"][1]);

			Assert.True(result.IsSuccess, result.Message);
			Assert.Equal(("Ромашка-2", "АО Василёк"), ((string)Accounts()["К-001"][2], (string)Accounts()["К-002"][2]));

			// A document with a table part: only that document's lines.
			_db.Execute("UPDATE \"SmrSyncObject\" SET \"UseBySection\" = true WHERE \"Name\" = 'Заказы клиентов'");
			// The change is on the second order while the run is for ЗК-0001, so the second order
			// keeps its single line with quantity 1.
			Patch1C("Document_ЗаказКлиента(guid'd1000000-0000-4000-8000-000000000002')",
				new { Товары = new[] { new { Номенклатура_Key = "a1000000-0000-4000-8000-000000000003", Количество = 9, Сумма = 108000 } } });
			var order = _db.Scalar("SELECT \"Id\" FROM \"Order\" WHERE \"Number\" = 'ЗК-0001'");

			Assert.True(new IntegrationRunner(_userConnection).RunByEntity("Order", (Guid)order).IsSuccess);
			Assert.Equal(new object[] { 1m }, _db.Rows("SELECT op.\"Quantity\" FROM \"OrderProduct\" op JOIN \"Order\" o ON o.\"Id\" = op.\"OrderId\" WHERE o.\"Number\" = 'ЗК-0002'").Select(r => r[0]));
		}

		[Fact]
		public void SettingThatFailsValidationRunsNothing()
		{
			// With no field mappings for Номенклатура, validation fails before any object runs: no
			// products are written and no progress messages are sent.
			_db.Execute("DELETE FROM \"SmrFieldMapping\" WHERE \"SyncObjectId\" = (SELECT \"Id\" FROM \"SmrSyncObject\" WHERE \"Name\" = 'Номенклатура')");

			var result = Run();

			Assert.False(result.IsSuccess);
			Assert.Equal("Ошибка настройки интеграции: Не добавлены настройки соответствия полей Номенклатура", result.Message);
			Assert.Equal(0L, _db.Scalar("SELECT count(*) FROM \"Product\""));
			Assert.Empty(_channel.Messages);
		}

		[Fact]
		public void RunReportsProgressAndRunsPostProcesses()
		{
			Run();

			var log = _db.Rows("SELECT \"Message\" FROM \"Smr1cLog\" WHERE \"SettingId\" = @p0", _settingId).Select(r => (string)r[0]).ToList();
			Assert.Contains("Launch integration. Count of objects: 6", log);
			Assert.Contains("Count of Product integrated entities - 3", log);
			Assert.DoesNotContain(log, l => l.StartsWith("Error"));
			Assert.Equal(new object[] { Constants.SyncStatus.NotRunning, 100, 6, 14 },
				_db.Rows("SELECT \"SyncStatusId\", \"Progress\", \"IntegratedObjectsCount\", \"IntegratedEntitiesCount\" FROM \"Smr1cSyncSetting\"").Single());
			// Each message is "1c_connector " followed by JSON, so the prefix is cut off before
			// parsing.
			var progress = _channel.Messages.Select(m => JObject.Parse(m.Substring("1c_connector ".Length))).ToList();
			// The expected values rise by 14 from 10 to 80 and then go to 95 and 100.
			Assert.Equal(new[] { 10, 24, 38, 52, 66, 80, 95, 100 }, progress.Select(m => (int)m["Progress"]));
			Assert.Equal(Constants.SyncStatus.Running, (Guid)progress[0]["SyncStatusId"]);
			// Only the after-sync process is recorded, because Run is called directly rather than
			// through the sync process.
			Assert.Equal(new[] { "after" }, _processes);
		}

		[Fact]
		public void RunWritesBpmSoftRecordsInto1C()
		{
			Run();
			var newAccount = Guid.NewGuid();
			var newOrder = Guid.NewGuid();
			// One script adds an account and an order with one line, changes an existing account's
			// phone, turns on posting for the order object and adds a product.
			_db.Execute("INSERT INTO \"Account\" (\"Id\", \"Name\", \"Code\", \"INN\", \"Phone\") VALUES (@p0, 'ООО Новый', 'К-100', '7701000100', '+7 1');" +
				"UPDATE \"Account\" SET \"Phone\" = '+7 2' WHERE \"Code\" = 'К-001';" +
				"INSERT INTO \"Order\" (\"Id\", \"Number\", \"Date\", \"AccountId\", \"Amount\") VALUES (@p1, 'CRM-1', '2026-12-01', @p0, 15000);" +
				"INSERT INTO \"OrderProduct\" (\"OrderId\", \"ProductId\", \"Quantity\", \"Amount\") SELECT @p1, \"Id\", 3, 15000 FROM \"Product\" WHERE \"Code\" = '00-002';" +
				"UPDATE \"SmrSyncObject\" SET \"PostDocument\" = true WHERE \"Name\" = 'Заказы в 1С';" +
				"INSERT INTO \"Product\" (\"Id\", \"Name\", \"Code\", \"Article\") VALUES (@p2, 'Тумба', '00-010', 'Завод Юг')", newAccount, newOrder, Guid.NewGuid());
			// Adds an active product object that writes to 1C, with a single mapping from Article
			// to Производитель.
			new DbSyncSettingStorage(_userConnection).WriteObjects(_settingId, new SyncSettingSerializer().DeserealizeObjects("[{\"Name\": \"Номенклатура в 1С\", " +
				"\"IsActive\": true, \"BpmSchema\": \"Product\", \"OneCSchema\": \"Catalog_Номенклатура\", \"Direction\": \"BFDA1383-70EF-4319-B9F8-F5409F10D9F7\", \"SerializedFilters\": \"\", " +
				"\"Mappings\": [{\"Name\": \"Article - Производитель\", \"IsActive\": true, \"Type\": \"22EA7267-E58B-481F-8011-00F0A73AE507\", " +
				"\"Column1C\": \"Производитель\", \"ColumnBpm\": \"Article\", \"ColumnType\": 1, \"ColumnReference\": \"\"}]}]"));

			Run();
			var account = OneCRecord("Catalog_Контрагенты", r => (string)r["Code"] == "К-100");
			var document = OneCRecord("Document_ЗаказКлиента", r => (string)r["Number"] == "CRM-1");
			var product = OneCRecord("Catalog_Номенклатура", r => (string)r["Производитель"] == "Завод Юг");
			// The order changes after the run that created it in 1C, so the next run updates an
			// already linked document.
			_db.Execute("UPDATE \"Order\" SET \"Comment\" = 'Срочно' WHERE \"Id\" = @p0", newOrder);
			Run();

			Assert.Equal(new[] { "ООО Новый", "7701000100", "+7 1" }, new[] { "Description", "ИНН", "Телефон" }.Select(c => (string)account[c]));
			Assert.Equal((string)account["Ref_Key"], _db.Scalar("SELECT \"RemoteId\" FROM \"SmrSyncHistory\" WHERE \"LocalId\" = @p0", newAccount.ToString()));
			Assert.Equal("+7 2", (string)OneCRecord("Catalog_Контрагенты", r => (string)r["Code"] == "К-001")["Телефон"]);
			Assert.Null(OneCRecord("Catalog_Контрагенты", r => (string)r["Code"] == "К-004"));
			Assert.Equal((string)account["Ref_Key"], (string)document["Контрагент_Key"]);
			var line = (JObject)((JArray)document["Товары"]).Single();
			Assert.Equal(("a1000000-0000-4000-8000-000000000002", 3.0), ((string)line["Номенклатура_Key"], (double)line["Количество"]));
			// Posted is still unset after the run that created the document and is true after the
			// following run.
			Assert.Null(document["Posted"]);
			var posted = OneCRecord("Document_ЗаказКлиента", r => (string)r["Number"] == "CRM-1");
			Assert.Equal((true, "Срочно"), ((bool)posted["Posted"], (string)posted["Комментарий"]));
			Assert.Single((JArray)posted["Товары"]);
			Assert.Equal(1L, _db.Scalar("SELECT count(*) FROM \"OrderProduct\" WHERE \"OrderId\" = @p0", newOrder));
			// Writing into the multitype Производитель also sets its _Type companion to
			// Edm.String.
			Assert.Equal("Edm.String", (string)product?["Производитель_Type"]);
		}

		[Fact]
		public void ScheduleRunsTheSyncProcessAndIsRemoved()
		{
			AppScheduler.UserConnection = _userConnection;
			var storage = new DbSyncSettingStorage(_userConnection);
			_db.Execute("UPDATE \"Smr1cSyncSetting\" SET \"ScheduleIsActive\" = true, \"ScheduleTypeId\" = @p0, \"MinuteInterval\" = 1, " +
				"\"IntervalStartTime\" = '00:00', \"IntervalEndTime\" = '23:59:59', \"ScheduleUserId\" = '7f3b869f-34f3-4f20-ab4d-7480a5fdf647'", Constants.ScheduleType.Periodicaly);
			var setting = storage.Read(_settingId);
			var jobKey = new JobKey("Sync1C_" + _settingId, "Sync1C_Group");

			Scheduler.Schedule(setting);
			var periodic = (IDailyTimeIntervalTrigger)AppScheduler.Instance.GetTriggersOfJob(jobKey).Result.Single();
			// TriggerJob fires the job at once, and the loop waits up to 30 seconds (300 × 100 ms)
			// for the sync handler to finish.
			AppScheduler.Instance.TriggerJob(jobKey).Wait();
			for (int i = 0; i < 300 && !_processes.Contains("sync"); i++)
			{
				Thread.Sleep(100);
			}
			// Rescheduling the same setting as daily replaces the trigger, and 18:30 becomes the
			// cron expression "0 30 18 ? * *".
			_db.Execute("UPDATE \"Smr1cSyncSetting\" SET \"ScheduleTypeId\" = @p0, \"StartDailyTime\" = '18:30'", Constants.ScheduleType.Daily);
			Scheduler.Schedule(storage.Read(_settingId));
			var daily = (ICronTrigger)AppScheduler.Instance.GetTriggersOfJob(jobKey).Result.Single();
			// The setting read before the change still removes the job, because the job key is
			// built from the setting id.
			Scheduler.RemoveSchedule(setting);

			Assert.Equal((IntervalUnit.Minute, 1), (periodic.RepeatIntervalUnit, periodic.RepeatInterval));
			Assert.Equal("Supervisor", setting.User.Name);
			// "after" comes first because the run inside the sync handler starts the after-sync
			// process before the handler records "sync".
			Assert.Equal(new[] { "after", "sync" }, _processes);
			Assert.Equal(3L, _db.Scalar("SELECT count(*) FROM \"Product\""));
			Assert.Equal("0 30 18 ? * *", daily.CronExpressionString);
			Assert.False(AppScheduler.Instance.CheckExists(jobKey).Result);
		}

		[Fact]
		public void DeletedRecordIsMarkedForDeletionIn1C()
		{
			Run();
			// Turns on marking for deletion for the object that writes accounts to 1C.
			_db.Execute("UPDATE \"SmrSyncObject\" SET \"MarkForDeletion\" = true WHERE \"Name\" = 'Контрагенты в 1С'");
			var esq = new EntitySchemaQuery(_userConnection.EntitySchemaManager.GetInstanceByName("Account"));
			esq.AddAllSchemaColumns();
			var deleted = esq.GetEntity(_userConnection, Accounts()["К-003"][1]);
			var kept = esq.GetEntity(_userConnection, Accounts()["К-002"][1]);
			var service = new MarkForDeletionService(_userConnection);

			// Both accounts are registered, but only one is deleted before the service runs; only
			// the deleted one is marked in 1C, and the pending table is left empty.
			service.AddToMarkForDeletionEntities(deleted);
			service.AddToMarkForDeletionEntities(kept);
			deleted.Delete();
			service.MarkForDeletionDeletedEntities();

			Assert.True((bool)OneCRecord("Catalog_Контрагенты", r => (string)r["Code"] == "К-003")["DeletionMark"]);
			Assert.False((bool)OneCRecord("Catalog_Контрагенты", r => (string)r["Code"] == "К-002")["DeletionMark"]);
			Assert.Equal(0L, _db.Scalar("SELECT count(*) FROM \"SmrMarkForDeletionEntity\""));
		}
	}
}
