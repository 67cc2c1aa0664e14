/*
 * Tests for the integration core, run against in-memory doubles. MemoryHistory links source ids to
 * target ids, MemorySystem acts as both source and target and logs each save in Calls, and
 * ListLogger collects messages. Each test builds schemas with MakeSchema, records with Make and a
 * configuration with Config, which maps Name to Name, Qty to Amount and Owner_Key to OwnerId and
 * sets Kind to a constant. The transformer, Integration.Run and the runner are then judged by what
 * lands in the history, in Calls, in the logger and in the returned results. xUnit makes a new
 * instance for every test, so schemas and history are never shared between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Integration.Core;
using Integration._1C.Metadata;
using Xunit;
using CoreEntity = Integration.Core.Entity;

namespace Integration.Tests
{
	/// <summary>
	/// Each link is keyed by source schema name and source id, as "Source:" followed by the id. The
	/// systems and the target schema play no part, so a second Add for the same source record
	/// replaces the first.
	/// </summary>
	public class MemoryHistory : ISyncHistory
	{
		public readonly Dictionary<string, string> Links = new Dictionary<string, string>();

		public void Add(string sourceId, string targetId, ISchema sourceSchema, ISource sourceSystem, ISchema targetSchema, ITarget targetSystem)
		{
			Links[sourceSchema.Name + ":" + sourceId] = targetId;
		}

		public string GetTargetId(string sourceId, ISchema sourceSchema, ISystem sourceSystem, ISystem targetSystem)
		{
			// A miss gives null. A null schema makes the key start with ":" rather than throwing.
			return Links.TryGetValue(sourceSchema?.Name + ":" + sourceId, out var id) ? id : null;
		}
	}

	/// <summary>A source or target that keeps its records in a list, to follow Integration's save paths.</summary>
	public class MemorySystem : ISource, ITarget
	{
		/// <summary>
		/// Extract hands out a new list over these same entity objects, while Insert and Delete
		/// change this list, so a test reads the target's state here after a run.
		/// </summary>
		public readonly List<IEntity> Records = new List<IEntity>();
		/// <summary>
		/// Saves are logged in call order as "insert &lt;Name&gt;", "update &lt;id&gt;" or "delete
		/// &lt;id&gt;", where the id comes from GetId over the key columns. Tests compare whole
		/// sequences, so order matters.
		/// </summary>
		public readonly List<string> Calls = new List<string>();

		public bool IsLocal { get; set; }

		public string Name => "memory";

		public string DisplayName => "memory";

		public void Prepare(ISchema schema)
		{
		}

		public IData Extract(IQuery query)
		{
			return new Data(query.Schema) { Entities = Records.ToList() };
		}

		public string Insert(IEntity entity, IList<IColumn> keyColumns, bool useSignal = false)
		{
			// A record named "fail" is refused before it is stored or logged, which gives the
			// tests an insert that throws.
			if (entity.TryGet(entity.Schema.GetColumn("Name"), out var name) && (string)name == "fail")
			{
				throw new InvalidOperationException("insert refused");
			}
			// The new Guid becomes the entity's primary key in place and is returned as text for
			// the caller to keep as the target id.
			var id = Guid.NewGuid();
			entity.Set(entity.Schema.PrimaryColumn, id);
			Records.Add(entity);
			// When the entity has no Name value, name stays null and the entry reads "insert ".
			Calls.Add("insert " + name);
			return id.ToString();
		}

		public void Update(IEntity entity, IList<IColumn> keyColumns, bool useSignal = false)
		{
			// Only logs the call; the stored record keeps its old values.
			Calls.Add("update " + entity.GetId(keyColumns));
		}

		public void CallFunction(IEntity entity, IList<IColumn> keyColumns, Function function)
		{
		}

		public void Commit()
		{
		}

		public void Delete(IEntity entity, IList<IColumn> keyColumns, bool useSignal)
		{
			Records.Remove(entity);
			Calls.Add("delete " + entity.GetId(keyColumns));
		}
	}

	public class CoreTests
	{
		/// <summary>
		/// Every schema starts with a Ref_Key Guid column ahead of the given ones. ColumnsMap is
		/// keyed by name, so a repeated name replaces the earlier column.
		/// </summary>
		internal static Schema MakeSchema(string name, params (string Name, BaseType Type)[] columns)
		{
			var schema = new Schema { Name = name, DisplayName = name, Type = ObjectClass.Catalog };
			foreach (var column in new[] { ("Ref_Key", BaseType.Guid) }.Concat(columns))
			{
				schema.ColumnsMap[column.Item1] = new Column { Name = column.Item1, DisplayName = column.Item1, Type = column.Item2 };
			}
			return schema;
		}

		private static CoreEntity Make(ISchema schema, params object[] pairs)
		{
			var entity = new CoreEntity(schema);
			// Pairs alternate column name and value: Make(_source, "Name", "a", "Qty", 1.0) sets
			// two columns. An odd count throws IndexOutOfRangeException, and null values are set,
			// not skipped.
			for (int i = 0; i < pairs.Length; i += 2)
			{
				entity.Set(schema.GetColumn((string)pairs[i]), pairs[i + 1]);
			}
			return entity;
		}

		private static Mapping Map(ISchema source, string from, ISchema target, string to, bool dedup = false)
		{
			// dedup sets UseInDeduplication; the insert test turns it on for Name.
			return new Mapping { Type = MappingType.ColumnToColumn, SourceColumn = source.GetColumn(from), TargetColumn = target.GetColumn(to), UseInDeduplication = dedup };
		}

		private readonly Schema _owner = MakeSchema("Owner");
		private readonly Schema _source = MakeSchema("Source", ("Name", BaseType.String), ("Qty", BaseType.Double), ("Owner_Key", BaseType.Guid));
		private readonly Schema _target = MakeSchema("Target", ("Name", BaseType.String), ("Amount", BaseType.Double), ("OwnerId", BaseType.Guid), ("Kind", BaseType.String), ("Flag", BaseType.String));
		private readonly MemoryHistory _history = new MemoryHistory();

		private IntegrationConfig Config(ISource source, ITarget target, params IMapping[] extra)
		{
			((Column)_source.GetColumn("Owner_Key")).Reference = _owner;
			// Both sides key on their primary column only. Extra mappings follow the four fixed
			// ones, and Rules starts empty for tests to fill.
			return new IntegrationConfig
			{
				Source = source, Target = target, SourceSchema = _source, TargetSchema = _target,
				SourceKeyColumns = new List<IColumn> { _source.PrimaryColumn }, TargetKeyColumns = new List<IColumn> { _target.PrimaryColumn },
				Mappings = new List<IMapping>
				{
					Map(_source, "Name", _target, "Name"), Map(_source, "Qty", _target, "Amount"), Map(_source, "Owner_Key", _target, "OwnerId"),
					new Mapping { Type = MappingType.ConstValue, TargetColumn = _target.GetColumn("Kind"), ConstValue = "1С" }
				}.Concat(extra).ToList(),
				Rules = new List<IRule>()
			};
		}

		[Fact]
		public void TransformMapsColumnsConstantsAndLookupsAndSplitsByHistory()
		{
			// Only the owner "known" and the source record "existing" get history links; every
			// other id stays unlinked.
			var known = Guid.NewGuid();
			var existing = Guid.NewGuid();
			var ownerInBpm = Guid.NewGuid();
			_history.Links["Owner:" + known] = ownerInBpm.ToString();
			_history.Links["Source:" + existing] = "target-1";
			var data = new Data(_source) { Entities = new List<IEntity>
			{
				Make(_source, "Ref_Key", Guid.NewGuid(), "Name", "new", "Qty", 2.0, "Owner_Key", known),
				Make(_source, "Ref_Key", existing, "Name", "old", "Qty", 3.0, "Owner_Key", Guid.NewGuid()),
				Make(_source, "Ref_Key", Guid.NewGuid(), "Name", "orphan", "Qty", 4.0, "Owner_Key", null)
			} };

			var result = new DataTransformer(_history).Transform(data, Config(new MemorySystem(), new MemorySystem()));

			// Unlinked records are expected in ForInsert in input order. "old" is linked and
			// expected in ForUpdate, with "target-1" as its primary key.
			Assert.Equal(new[] { "new", "orphan" }, result.ForInsert.Select(e => e.Get(_target.GetColumn("Name"))));
			var inserted = result.ForInsert[0];
			Assert.Equal(ownerInBpm, inserted.Get(_target.GetColumn("OwnerId")));
			Assert.Equal("1С", inserted.Get(_target.GetColumn("Kind")));
			Assert.Equal(2.0, inserted.Get(_target.GetColumn("Amount")));
			// The orphan has no owner, so OwnerId is null. The updated record's owner has no link,
			// and there OwnerId must be left unset altogether, as TryGet returning false checks.
			Assert.Null(result.ForInsert[1].Get(_target.GetColumn("OwnerId")));
			var updated = Assert.Single(result.ForUpdate);
			Assert.Equal("target-1", updated.Get(_target.PrimaryColumn));
			Assert.False(updated.TryGet(_target.GetColumn("OwnerId"), out _));
		}

		[Fact]
		public void RulesApplyWhenAllConditionsMatch()
		{
			var config = Config(new MemorySystem(), new MemorySystem());
			// Builds a rule whose conditions read source columns and whose one statement writes
			// the given text into Flag.
			IRule Rule(string flag, params (string Column, ComparisonType Type, object Value)[] conditions) => new Rule
			{
				If = conditions.Select(c => (ICondition)new Condition { Column = _source.GetColumn(c.Column), ComparisonType = c.Type, Value = c.Value }).ToList(),
				Then = new List<IStatement> { new Statement { Column = _target.GetColumn("Flag"), Value = flag } }
			};
			config.Rules.Add(Rule("big", ("Name", ComparisonType.Contain, "Ltd"), ("Qty", ComparisonType.Greater, 5.0)));
			config.Rules.Add(Rule("no owner", ("Owner_Key", ComparisonType.IsNull, null)));
			config.Rules.Add(Rule("not-ltd", ("Name", ComparisonType.NotContain, "Ltd"), ("Qty", ComparisonType.LessOrEqual, 5.0)));
			config.Rules.Add(Rule("never", ("Owner_Key", ComparisonType.IsNotNull, null), ("Qty", ComparisonType.Greater, 100.0)));
			var data = new Data(_source) { Entities = new List<IEntity>
			{
				Make(_source, "Ref_Key", Guid.NewGuid(), "Name", "Acme Ltd", "Qty", 9.0, "Owner_Key", Guid.NewGuid()),
				Make(_source, "Ref_Key", Guid.NewGuid(), "Name", "Acme Ltd", "Qty", 1.0, "Owner_Key", null),
				Make(_source, "Ref_Key", Guid.NewGuid(), "Name", "Shop", "Qty", 5.0, "Owner_Key", Guid.NewGuid())
			} };

			var result = new DataTransformer(_history).Transform(data, config);

			// No history links exist here, so all three records are inserts. Each matches exactly
			// one rule: "Acme Ltd" with 9 passes both conditions of "big"; "Acme Ltd" with 1 fails
			// Qty > 5 but has no owner; "Shop" with 5 lacks "Ltd" and 5 <= 5 holds. "never" needs
			// Qty above 100, so it matches none.
			var flags = result.ForInsert.Select(e => e.TryGet(_target.GetColumn("Flag"), out var f) ? f : null).ToList();
			Assert.Equal(new object[] { "big", "no owner", "not-ltd" }, flags);
		}

		[Fact]
		public void GetIdJoinsKeysAndFormatsDoubles()
		{
			var schema = MakeSchema("Register", ("Period", BaseType.DateTime), ("Price", BaseType.Double));
			var keys = new List<IColumn> { schema.GetColumn("Price"), schema.GetColumn("Ref_Key") };
			var guid = Guid.NewGuid();

			// Keys join with "_" in list order, not schema order: Price 1.5 gives "1.500", then
			// the Guid. A null value reads "null", and a single key gives its value with no
			// separator.
			Assert.Equal("1.500_" + guid, Make(schema, "Price", 1.5, "Ref_Key", guid).GetId(keys));
			Assert.Equal("1.500_null", Make(schema, "Price", 1.5, "Ref_Key", null).GetId(keys));
			Assert.Equal(guid.ToString(), Make(schema, "Ref_Key", guid).GetId(new List<IColumn> { schema.PrimaryColumn }));
			Assert.Equal("null", Make(schema, "Ref_Key", null).GetId(new List<IColumn> { schema.PrimaryColumn }));
		}

		[Fact]
		public void InsertDeduplicatesAgainstTargetAndLogsFailures()
		{
			var target = new MemorySystem();
			var twin = Make(_target, "Ref_Key", Guid.NewGuid(), "Name", "twin", "Amount", 1.0, "OwnerId", null, "Kind", "1С");
			target.Records.Add(twin);
			var source = new MemorySystem { IsLocal = false };
			source.Records.Add(Make(_source, "Ref_Key", Guid.NewGuid(), "Name", "twin", "Qty", 7.0, "Owner_Key", null));
			source.Records.Add(Make(_source, "Ref_Key", Guid.NewGuid(), "Name", "fresh", "Qty", 1.0, "Owner_Key", null));
			source.Records.Add(Make(_source, "Ref_Key", Guid.NewGuid(), "Name", "fail", "Qty", 1.0, "Owner_Key", null));
			var config = Config(source, target);
			// Replaces the plain Name mapping at index 0 with one used in deduplication, so the
			// source "twin" should update the existing target "twin" rather than insert a second
			// one.
			config.Mappings[0] = Map(_source, "Name", _target, "Name", dedup: true);
			var logger = new ListLogger();

			var saved = new Core.Integration(_history, logger).Run(config);

			// Two saves count: "fresh" inserted and "twin" updated. "fail" throws in Insert, is
			// logged as an error, leaves no Calls entry and does not stop the run. The source
			// twin's history link must point to the existing target record.
			Assert.Equal(2, saved);
			Assert.Equal(new[] { "insert fresh", "update " + twin.Get(_target.PrimaryColumn) }, target.Calls);
			Assert.Equal(twin.Get(_target.PrimaryColumn).ToString(), _history.Links["Source:" + source.Records[0].Get(_source.PrimaryColumn)]);
			Assert.Contains(logger.Errors, e => e.Contains("insert refused"));
		}

		/// <summary>
		/// Builds a target with one record per source row that has a target id, plus a "stray"
		/// record with Guid.Empty that no row links to. Linked rows are stored in the history, and
		/// the returned Calls show what the run did.
		/// </summary>
		private List<string> Save(bool onlySourceRecords, params (Guid? TargetId, string Name)[] sourceRows)
		{
			var target = new MemorySystem();
			foreach (var row in sourceRows.Where(r => r.TargetId != null).Concat(new (Guid? TargetId, string Name)[] { (Guid.Empty, "stray") }))
			{
				// The target copy differs from its source row: "new" is stored as "old", any other
				// name gains a trailing space, and Amount is 1.001 against Qty 1.0.
				target.Records.Add(Make(_target, "Ref_Key", row.TargetId, "Name", row.Name == "new" ? "old" : row.Name + " ", "Amount", 1.001, "OwnerId", null, "Kind", "1С"));
			}
			var source = new MemorySystem();
			foreach (var row in sourceRows)
			{
				var sourceId = Guid.NewGuid();
				if (row.TargetId != null)
				{
					_history.Links["Source:" + sourceId] = row.TargetId.ToString();
				}
				source.Records.Add(Make(_source, "Ref_Key", sourceId, "Name", row.Name, "Qty", 1.0, "Owner_Key", null));
			}
			var config = Config(source, target);
			config.IsOnlySourceRecords = onlySourceRecords;
			new Core.Integration(_history, new ListLogger()).Run(config);
			return target.Calls;
		}

		[Fact]
		public void UpdateMergesOnlyChangedRecords()
		{
			Guid same = Guid.NewGuid(), changed = Guid.NewGuid();

			// The "same" pair differs only by the trailing space and 1.001 against 1.0, and is
			// expected to need no update, while "new" against "old" does. With IsOnlySourceRecords
			// false the stray stays.
			Assert.Equal(new[] { "update " + changed }, Save(false, (same, "same"), (changed, "new")));
		}

		[Fact]
		public void OnlySourceRecordsDeletesStrayTargetsAndKeepsInsertedOnes()
		{
			Guid changed = Guid.NewGuid();

			// With IsOnlySourceRecords true, "added" is inserted, the changed row is updated and
			// the stray Guid.Empty record is deleted, in that order. The new insert is expected to
			// survive the deletion pass.
			Assert.Equal(new[] { "insert added", "update " + changed, "delete " + Guid.Empty }, Save(true, (changed, "new"), (null, "added")));
		}

		/// <summary>
		/// Declaring ITarget again lets this explicit Commit replace MemorySystem's for calls
		/// through the interface, so every such commit throws. Handle keeps the last metrics
		/// reported.
		/// </summary>
		private class BrokenTarget : MemorySystem, ITarget, IUpdateMetricsHandler
		{
			public IntegrationMetrics Last;

			void ITarget.Commit() => throw new InvalidOperationException("commit refused");

			public void Handle(IntegrationMetrics metrics) => Last = metrics;
		}

		[Fact]
		public void RunnerCountsEachRunAfreshAndReportsAFailedRun()
		{
			var source = new MemorySystem();
			source.Records.Add(Make(_source, "Ref_Key", Guid.NewGuid(), "Name", "a", "Qty", 1.0, "Owner_Key", null));
			var broken = new BrokenTarget();
			var runner = new IntegrationRunner(new ListLogger(), _history) { UpdateMetricsHandler = broken };

			runner.Run(new List<IntegrationConfig> { Config(source, new MemorySystem()) }, false);
			var second = runner.Run(new List<IntegrationConfig> { Config(source, new MemorySystem()) }, false);
			// Read before the failing run changes them. (100, 1, 1) after the second run shows
			// counts start afresh rather than adding up to 2.
			var metrics = (broken.Last.Progress, broken.Last.IntegratedObjectsCount, broken.Last.IntegratedEntitiesCount);
			// Commits into BrokenTarget, so the result must report failure with the exception's
			// message.
			var failed = runner.Run(new List<IntegrationConfig> { Config(source, broken) }, false);

			Assert.True(second.IsSuccess);
			Assert.Equal((100, 1, 1), metrics);
			Assert.Equal((false, "commit refused"), (failed.IsSuccess, failed.Message));
		}

		[Fact]
		public void DataConverterTypesJsonValues()
		{
			var schema = MakeSchema("Catalog_X", ("Date", BaseType.DateTime), ("Owner", BaseType.Multitype), ("Owner_Type", BaseType.String), ("Qty", BaseType.Integer));
			var rows = new List<IDictionary<string, object>>
			{
				new Dictionary<string, object> { { "Ref_Key", "not a guid" }, { "Date", "0001-01-01T00:00:00" }, { "Owner", "text" }, { "Owner_Type", "Edm.String" }, { "Qty", 3L }, { "Unknown", 1 } },
				new Dictionary<string, object> { { "Ref_Key", Guid.Empty.ToString() }, { "Date", "2026-11-02T10:00:00" }, { "Owner", Guid.Empty.ToString() }, { "Owner_Type", "StandardODATA.Catalog_Y" }, { "Qty", null } }
			};

			// Row 0: a non-Guid Ref_Key becomes null, 0001-01-01 counts as no date, "text" stays a
			// string under Edm.String, 3L comes back as 3, and the "Unknown" key must not break
			// conversion. Row 1: a catalog Owner_Type makes the owner a Guid and turns the schema
			// column's type into Guid; a null Qty stays null.
			var entities = new DataConverter().Convert(rows, schema);

			Assert.Null(entities[0].Get(schema.PrimaryColumn));
			Assert.Null(entities[0].Get(schema.GetColumn("Date")));
			Assert.Equal("text", entities[0].Get(schema.GetColumn("Owner")));
			Assert.Equal(3, entities[0].Get(schema.GetColumn("Qty")));
			Assert.Equal(new DateTime(2026, 11, 2, 10, 0, 0), entities[1].Get(schema.GetColumn("Date")));
			Assert.Equal(Guid.Empty, entities[1].Get(schema.GetColumn("Owner")));
			Assert.Equal(BaseType.Guid, schema.GetColumn("Owner").ColumnType);
			Assert.Null(entities[1].Get(schema.GetColumn("Qty")));
		}
	}

	/// <summary>
	/// Keeps information lines and errors apart so tests can search Errors; Clean does nothing.
	/// </summary>
	public class ListLogger : ILogger
	{
		public readonly List<string> Lines = new List<string>();
		public readonly List<string> Errors = new List<string>();

		public void LogInformation(string s)
		{
			Lines.Add(s);
		}

		public void LogError(string s)
		{
			Errors.Add(s);
		}

		public void Clean()
		{
		}
	}
}
