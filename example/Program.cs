// The start of the 1C connector outside BPMSoft: does the host's part (the UserConnection, the processes
// SmrSync1CProcess and SmrAfterSync1CProcess, a message channel that prints) and runs one command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using BPMSoft.Core;
using BPMSoft.Core.DB;
using BPMSoft.Core.Entities;
using BPMSoft.Core.Scheduler;
using BPMSoft.Messaging.Common;
using Integration.BpmCrm;
using Integration.BpmCrm.Settings;
using Integration.Core;
using OneCMetadata = Integration._1C.Metadata.Metadata;

namespace Example
{
	/// <summary>
	/// Each message prints as its sender in square brackets followed by its body.
	/// </summary>
	public class ConsoleChannel : IMsgChannel
	{
		public void PostMessage(IMsg message)
		{
			Console.WriteLine($"[{message.Header.Sender}] {message.Body}");
		}
	}

	public static class Program
	{
		/// <summary>
		/// The SmrSync1CProcess delegate sets this when a run finishes, and Schedule waits on it.
		/// It is never reset, so it signals at most one run per process, which matches Main
		/// handling one command.
		/// </summary>
		private static readonly ManualResetEventSlim SyncProcessFinished = new ManualResetEventSlim();

		public static UserConnection CreateHost()
		{
			var userConnection = new UserConnection();
			var processExecutor = userConnection.ProcessEngine.ProcessExecutor;
			// Any caller of ProcessExecutor.Execute with this name runs the sync for the Guid
			// stored under the "SyncSettingId" key. If that key is missing or holds a value of
			// another type, the delegate throws instead of running.
			processExecutor.Register("SmrSync1CProcess", (connection, parameters) =>
			{
				// If Run throws, the Set below is skipped, so Schedule waits the full three
				// minutes and returns 1. The event is set only after the result is printed, so a
				// waiter sees the output first.
				Print(new Integration.BpmCrm.IntegrationRunner(connection).Run((Guid)parameters["SyncSettingId"], false));
				SyncProcessFinished.Set();
			});
			processExecutor.Register("SmrAfterSync1CProcess", (connection, parameters) =>
				Console.WriteLine("Process SmrAfterSync1CProcess ran"));
			MsgChannelManager.Instance.Channels["console"] = new ConsoleChannel();
			// AppScheduler gets this same connection, and with it the same process executor and
			// the two registrations above.
			AppScheduler.UserConnection = userConnection;
			return userConnection;
		}

		/// <summary>
		/// Returns 0 on success, 1 when a run fails or nothing is found, and 2 for a missing or
		/// unknown command. The arguments after the command are not counted: a missing one throws
		/// IndexOutOfRangeException and a malformed Guid throws FormatException, so the program
		/// ends on an unhandled exception rather than an exit code.
		/// </summary>
		public static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.Error.WriteLine("Commands: metadata <connectionId> | import <settings.json> | import-objects <settingId> <objects.json> | " +
					"export <settingId> | run <settingId> | run-entity <schema> <id> | schedule <settingId> | delete <schema> <id>");
				return 2;
			}
			// The host is built before dispatch, so the process registrations exist for every
			// command, including run and schedule.
			var userConnection = CreateHost();
			var storage = new DbSyncSettingStorage(userConnection);
			switch (args[0])
			{
				case "metadata":
					return LoadMetadata(userConnection, Guid.Parse(args[1]));
				case "import":
					// args[1] names a JSON file whose contents become one setting, written to the
					// database storage under that setting's own Id.
					var setting = new SyncSettingSerializer().Deserealize(File.ReadAllText(args[1]));
					storage.Write(setting);
					Console.WriteLine("Imported setting " + setting.Id);
					return 0;
				case "import-objects":
					// Here the setting id comes first and the objects file second; the objects are
					// attached to that setting.
					var objects = new SyncSettingSerializer().DeserealizeObjects(File.ReadAllText(args[2]));
					storage.WriteObjects(Guid.Parse(args[1]), objects);
					Console.WriteLine($"Imported {objects.Length} objects");
					return 0;
				case "export":
					// Serialize returns a stream, which is read to its end and printed as text.
					using (var reader = new StreamReader(new SyncSettingSerializer().Serialize(storage.Read(Guid.Parse(args[1])))))
					{
						Console.WriteLine(reader.ReadToEnd());
					}
					return 0;
				case "run":
					// The run completes synchronously on this thread before the setting's log and
					// progress are printed.
					var result = new Integration.BpmCrm.IntegrationRunner(userConnection).Run(Guid.Parse(args[1]), false);
					Print(result);
					PrintLog(userConnection, Guid.Parse(args[1]));
					return result.IsSuccess ? 0 : 1;
				case "run-entity":
					// The storage decides whether any sync object maps this schema; if none does,
					// nothing runs and the exit code is 1.
					if (!storage.GetIntegrationByEntityAbility(args[1]))
					{
						Console.WriteLine("No sync object for " + args[1]);
						return 1;
					}
					var entityResult = new Integration.BpmCrm.IntegrationRunner(userConnection).RunByEntity(args[1], Guid.Parse(args[2]));
					Print(entityResult);
					return entityResult.IsSuccess ? 0 : 1;
				case "schedule":
					return Schedule(storage.Read(Guid.Parse(args[1])));
				case "delete":
					return Delete(userConnection, args[1], Guid.Parse(args[2]));
			}
			Console.Error.WriteLine("Unknown command " + args[0]);
			return 2;
		}

		private static void Print(RunResult result)
		{
			Console.WriteLine($"RunResult: IsSuccess={result.IsSuccess}, Message={result.Message}");
		}

		/// <summary>
		/// All log rows are read into memory, and the reader is closed before sorting. Sorting by
		/// CreatedOn and then Number keeps rows with the same timestamp in numbered order: rows
		/// (10:00, 2, "b") and (10:00, 1, "a") print "a" before "b".
		/// </summary>
		private static void PrintLog(UserConnection userConnection, Guid settingId)
		{
			var select = new Select(userConnection).Column("CreatedOn").Column("Number").Column("Message").From("Smr1cLog")
				.Where("SettingId").IsEqual(Column.Parameter(settingId));
			var lines = new List<Tuple<DateTime, int, string>>();
			using (var executor = userConnection.EnsureDBConnection())
			using (var reader = select.ExecuteReader(executor))
			{
				while (reader.Read())
				{
					lines.Add(Tuple.Create(reader.GetDateTime(0), reader.GetInt32(1), reader.GetString(2)));
				}
			}
			Console.WriteLine("Log:");
			foreach (var line in lines.OrderBy(l => l.Item1).ThenBy(l => l.Item2))
			{
				Console.WriteLine("  " + line.Item3);
			}
			// With this ExecuteScalar, a missing setting row or a null Progress prints 0.
			var status = new Select(userConnection).Column("Progress").From("Smr1cSyncSetting")
				.Where("Id").IsEqual(Column.Parameter(settingId)).ExecuteScalar<int>();
			Console.WriteLine("Progress: " + status);
		}

		/// <summary>
		/// The stored 1C connection's Uri, login and password build an OData HTTP client. The
		/// metadata fetched from 1C is stored under the connection id and then loaded back, so the
		/// listing shows what storage returns, not the fetched object.
		/// </summary>
		private static int LoadMetadata(UserConnection userConnection, Guid connectionId)
		{
			var connection = new OneCConnectionStorage(userConnection).Load(connectionId);
			var httpClient = new Integration.Odata.HttpClient(new Uri(connection.Uri), new NetworkCredential(connection.Login, connection.Password));
			new MetadataStorage(userConnection).Store(OneCMetadata.Load(httpClient), connectionId);
			var metadata = (OneCMetadata)new MetadataStorage(userConnection).Load(connectionId);
			Console.WriteLine("1C catalogs and documents:");
			foreach (var schema in metadata.AllCatalogsAndDocuments())
			{
				Console.WriteLine($"  {schema.Name} ({schema.DisplayName})");
				foreach (var tablePart in metadata.GetTableSchemes(schema.Name))
				{
					Console.WriteLine($"    table part {tablePart.Item1.DisplayName}: {tablePart.Item1.Name}");
				}
			}
			Console.WriteLine("1C registers:");
			foreach (Integration._1C.Metadata.Schema schema in metadata.GetRegisterSchemes())
			{
				// Function names are joined with FromFunction's name when it is set. For example,
				// functions A and B with no FromFunction print "A, B"; with FromFunction C they
				// print "A, B, C".
				var functions = string.Join(", ", schema.Functions.Select(f => f.Name).Concat(new[] { schema.FromFunction?.Name }).Where(f => f != null));
				Console.WriteLine($"  {schema.Name} ({schema.DisplayName}) {functions}");
			}
			Console.WriteLine("BPMSoft schemas:");
			// Every BPMSoft entity schema is listed, sorted by name, with its columns in schema
			// order.
			foreach (var schema in new Integration.BpmCrm.Metadata.Metadata(userConnection.EntitySchemaManager).AllSchemes().OrderBy(s => s.Name))
			{
				Console.WriteLine($"  {schema.Name}: {string.Join(", ", schema.Columns.Select(c => c.Name))}");
			}
			return 0;
		}

		private static int Schedule(SyncSetting setting)
		{
			Scheduler.Schedule(setting);
			// The job is looked up under the key Sync1C_<setting id> in group Sync1C_Group. No
			// trigger under that key counts as not scheduled and returns 1.
			var jobKey = new Quartz.JobKey($"Sync1C_{setting.Id}", "Sync1C_Group");
			var trigger = AppScheduler.Instance.GetTriggersOfJob(jobKey).Result.FirstOrDefault();
			if (trigger == null)
			{
				Console.WriteLine("Not scheduled (ScheduleIsActive is off)");
				return 1;
			}
			// A null next fire time prints an empty time.
			Console.WriteLine($"Scheduled {jobKey}, next run at {trigger.GetNextFireTimeUtc()?.ToLocalTime():HH:mm:ss}");
			// This blocks up to three minutes for the scheduled job to run SmrSync1CProcess. The
			// schedule is removed whether or not the job fired, and only a fired run returns 0.
			var fired = SyncProcessFinished.Wait(TimeSpan.FromMinutes(3));
			Scheduler.RemoveSchedule(setting);
			Console.WriteLine($"Removed schedule; job exists: {AppScheduler.Instance.CheckExists(jobKey).Result}");
			return fired ? 0 : 1;
		}

		/// <summary>
		/// An id that is not found returns 1. The loaded entity, with all its columns, goes to the
		/// service before its row is deleted, and marking is requested only after Delete.
		/// </summary>
		private static int Delete(UserConnection userConnection, string schemaName, Guid id)
		{
			var esq = new EntitySchemaQuery(userConnection.EntitySchemaManager.GetInstanceByName(schemaName));
			esq.AddAllSchemaColumns();
			var entity = esq.GetEntity(userConnection, id);
			if (entity == null)
			{
				Console.WriteLine($"{schemaName} {id} not found");
				return 1;
			}
			var service = new MarkForDeletionService(userConnection);
			service.AddToMarkForDeletionEntities(entity);
			entity.Delete();
			service.MarkForDeletionDeletedEntities();
			Console.WriteLine($"Deleted {schemaName} {id}; its 1C records are marked for deletion");
			return 0;
		}
	}
}
