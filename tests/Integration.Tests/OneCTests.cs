/*
 * Checks the OData side of the integration in two classes. OneCTests needs no network: it builds
 * query strings with OdataRequestBuilder from hand-made and parsed schemas, and turns the
 * metadata.xml file beside the test assembly into Metadata through MetadataParser and then
 * MetadataConverter. It also round-trips that Metadata through MetadataSerializer. OneCSystemTests
 * talks HTTP to a TestOneC created for each test and loads metadata from it in the constructor. It
 * then drives extract, insert, update, function call, commit and delete through OneCSystem,
 * collecting errors in a ListLogger, and Dispose releases the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Integration.Core;
using Integration.Odata;
using Integration._1C;
using Integration._1C.Metadata;
using Integration._1C.Metadata.Serialize;
using Integration._1C.Metadata.Xml;
using Xunit;
using CoreEntity = Integration.Core.Entity;
using Metadata = Integration._1C.Metadata.Metadata;

namespace Integration.Tests
{
	public class OneCTests
	{
		/// <summary>
		/// Entity set names used by OneCTests; the schema lookups and the expected query strings
		/// depend on these names matching the sets in metadata.xml.
		/// </summary>
		private const string Catalog = "Catalog_Контрагенты";
		private const string Document = "Document_ЗаказКлиента";
		private const string TablePart = "Document_ЗаказКлиента_Товары";
		/// <summary>
		/// Prices is queried through its SliceLast function, while Stock plus "_Balance" names the
		/// separate schema the converter builds for the register's Balance function.
		/// </summary>
		private const string Prices = "InformationRegister_ЦеныНоменклатуры";
		private const string Stock = "AccumulationRegister_ОстаткиТоваров";

		/// <summary>
		/// The using block closes the file once conversion returns; the cast works because the
		/// converter's result for this input is a Metadata.
		/// </summary>
		private static Metadata ParseSample()
		{
			using (var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "metadata.xml")))
			{
				return (Metadata)new MetadataConverter().Convert(new MetadataParser().ParseXmlMetadata(stream));
			}
		}

		/// <summary>
		/// Builds one leaf condition; nested groups are FilterCollection instances added to a
		/// collection next to the leaves.
		/// </summary>
		private static QueryFilter Filter(IColumn column, ComparisonType type, object value)
		{
			return new QueryFilter { Column = column, ComparisonType = type, Value = value };
		}

		[Fact]
		public void RequestBuilderWritesSelectAndFilterGroupsForEveryValueKind()
		{
			// One column per value kind the builder formats differently. The expected string shows
			// each literal form: a quoted string with its inner quote doubled, bare numbers, a
			// lowercase boolean, datetime'...' and guid'...'.
			var schema = CoreTests.MakeSchema(Catalog, ("Description", BaseType.String), ("Qty", BaseType.Integer), ("Price", BaseType.Double),
				("DeletionMark", BaseType.Boolean), ("Kind", BaseType.Enum), ("Date", BaseType.DateTime), ("Owner_Key", BaseType.Guid));
			var owner = Guid.NewGuid();
			// This Or group is added to the And collection last, so it is rendered last, inside
			// parentheses and joined with or.
			var or = new FilterCollection { LogicalOperation = LogicalOperation.Or };
			or.Add(Filter(schema.GetColumn("Description"), ComparisonType.Contain, "O'Neil"));
			or.Add(Filter(schema.GetColumn("Description"), ComparisonType.NotContain, "x"));
			or.Add(Filter(schema.GetColumn("Owner_Key"), ComparisonType.IsNull, null));
			var and = new FilterCollection();
			and.Add(Filter(schema.GetColumn("Qty"), ComparisonType.GreaterOrEqual, 2));
			and.Add(Filter(schema.GetColumn("Price"), ComparisonType.Less, 1.5));
			and.Add(Filter(schema.GetColumn("DeletionMark"), ComparisonType.Equal, false));
			and.Add(Filter(schema.GetColumn("Kind"), ComparisonType.NotEqual, "Услуга"));
			and.Add(Filter(schema.GetColumn("Date"), ComparisonType.LessOrEqual, new DateTime(2026, 1, 2, 3, 4, 5)));
			and.Add(Filter(schema.GetColumn("Owner_Key"), ComparisonType.Equal, owner));
			and.Add(or);
			// Setting Filters replaces the query's own collection. Columns appear in $select in
			// the order they are added, and the expected string shows PrimaryColumn resolving to
			// Ref_Key for this schema.
			var query = new Query(schema) { Filters = and };
			query.Columns.Add(schema.GetColumn("Description"));
			query.Columns.Add(schema.PrimaryColumn);

			// The string starts with "/?&" even though nothing comes before the first option.
			// NotContain is rendered as not (substringof(...)) and Contain as substringof with the
			// value first.
			Assert.Equal(Catalog + "/?&$select=Description,Ref_Key&$filter=Qty ge 2 and Price lt 1.5 and DeletionMark eq false and Kind ne 'Услуга'" +
				" and Date le datetime'2026-01-02T03:04:05' and Owner_Key eq guid'" + owner + "'" +
				" and (substringof('O''Neil', Description) or not (substringof('x', Description)) or Owner_Key eq guid'" + Guid.Empty + "')",
				new OdataRequestBuilder().BuildQueryString(query));
		}

		[Fact]
		public void RequestBuilderQueriesTablePartsThroughParentAndRegistersThroughFunctions()
		{
			var metadata = ParseSample();
			var builder = new OdataRequestBuilder();
			var rows = metadata.GetSchemaByName(TablePart);
			// Conditions on the parent document and on the rows are passed separately. The builder
			// queries the document set, prefixes row columns with the table part's name and a
			// slash, and wraps each side in parentheses joined by and.
			var parentFilter = new FilterCollection();
			parentFilter.Add(Filter(metadata.GetSchemaByName(Document).GetColumn("Posted"), ComparisonType.Equal, true));
			var rowFilter = new FilterCollection();
			rowFilter.Add(Filter(rows.GetColumn("LineNumber"), ComparisonType.Greater, 1));
			var rowGroup = new FilterCollection { LogicalOperation = LogicalOperation.Or };
			rowGroup.Add(Filter(rows.GetColumn("Количество"), ComparisonType.Less, 5.0));
			rowFilter.Add(rowGroup);
			// Only the row side carries a nested Or group; it is expected as a parenthesized group
			// inside the row parentheses.
			var tableQuery = new Query(rows) { ParentFilters = parentFilter, Filters = rowFilter };
			tableQuery.Columns.Add(rows.GetColumn("Ref_Key"));
			tableQuery.Columns.Add(rows.GetColumn("Количество"));
			// A null Filters must be accepted. With no columns and no filters, the result is the
			// set, the function with empty parentheses, and "/?".
			var sliceQuery = new Query(metadata.GetSchemaByName(Prices)) { Filters = null, Function = new Function { Name = "SliceLast" } };
			// No Function is set here: the _Balance schema carries its function itself, and the
			// builder maps it back to /Balance() on the register set.
			var balanceQuery = new Query(metadata.GetSchemaByName(Stock + "_Balance")) { Filters = null };
			balanceQuery.Columns.Add(balanceQuery.Schema.GetColumn("КоличествоBalance"));

			Assert.Equal(Document + "/?&$select=Товары/Ref_Key,Товары/Количество&$filter=(Posted eq true) and (Товары/LineNumber gt 1 and (Товары/Количество lt 5))", builder.BuildQueryString(tableQuery));
			Assert.Equal(Prices + "/SliceLast()/?", builder.BuildQueryString(sliceQuery));
			Assert.Equal(Stock + "/Balance()/?&$select=КоличествоBalance", builder.BuildQueryString(balanceQuery));
		}

		[Fact]
		public void MetadataConverterReadsReferencesTablePartsCompositesAndRegisterFunctions()
		{
			// A function import with no parameter, converted twice by one converter.
			var xml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "metadata.xml"))
				.Replace("</EntityContainer>", "<FunctionImport Name=\"Версия\" IsBindable=\"false\" ReturnType=\"Edm.String\"/></EntityContainer>");
			// Parsing the edited text from a MemoryStream adds the function import without
			// touching the file on disk.
			var xmlSchema = new MetadataParser().ParseXmlMetadata(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)));
			var converter = new MetadataConverter();
			// The first result is discarded, so every assertion below checks what a reused
			// converter produces on its second call.
			converter.Convert(xmlSchema);
			var metadata = (Metadata)converter.Convert(xmlSchema);

			// A _Key column's Reference is the catalog schema it points to, and DisplayName comes
			// from the metadata rather than from the column name.
			Assert.Equal("Catalog_Номенклатура", ((Column)metadata.GetSchemaByName(Catalog).GetColumn("ОсновнойТовар_Key")).Reference.Name);
			Assert.Equal("Наименование", metadata.GetSchemaByName(Catalog).GetColumn("Description").DisplayName);
			var rows = (Schema)metadata.GetSchemaByName(TablePart);
			// A table part becomes its own schema of type TablePart, named after the part, with
			// ParentSchema set to the owning document; GetTableSchemes finds it by the parent's
			// name.
			Assert.Equal((ObjectClass.TablePart, "Товары", Document), (rows.Type, rows.DisplayName, rows.ParentSchema.Name));
			Assert.Equal(TablePart, metadata.GetTableSchemes(Document).Single().Item1.Name);
			Assert.Equal(BaseType.Multitype, metadata.GetSchemaByName("Catalog_Номенклатура").GetColumn("Производитель").Type);
			Assert.Equal(new[] { "SliceLast" }, ((Schema)metadata.GetSchemaByName(Prices)).Functions.Select(f => f.Name));
			Assert.Equal("Balance", ((Schema)metadata.GetSchemaByName(Stock + "_Balance")).FromFunction.Name);
			// The register's Period column is marked as a key column.
			Assert.True(metadata.GetSchemaByName(Prices).GetColumn("Period").IsKey);
			// The expected order is both catalogs and then the document, while the table part is
			// left out of AllSchemes entirely.
			Assert.Equal(new[] { "Catalog_Номенклатура", Catalog, Document }, metadata.AllCatalogsAndDocuments().Select(s => s.Name));
			Assert.DoesNotContain(metadata.AllSchemes(), s => s.Name == TablePart);
		}

		[Fact]
		public void MetadataSerializerRoundTrip()
		{
			var metadata = ParseSample();
			var stream = new MemoryStream();
			new MetadataSerializer().Write(metadata, stream);
			// Write leaves the MemoryStream positioned at its end, so without this reset Read
			// would start there.
			stream.Position = 0;

			var read = new MetadataSerializer().Read(stream);

			Assert.Equal(metadata.Objects.Keys.OrderBy(k => k), read.Objects.Keys.OrderBy(k => k));
			// Assert.Same checks that links between schemas come back as references to the same
			// read objects, not as separate objects with equal names.
			Assert.Same(read.Objects[Document], read.Objects[TablePart].ParentSchema);
			Assert.Same(read.Objects["Catalog_Номенклатура"], ((Column)read.Objects[Catalog].GetColumn("ОсновнойТовар_Key")).Reference);
			Assert.Equal("SliceLast", read.Objects[Prices].Functions.Single().Name);
			Assert.Equal("Остатки", read.Objects[Stock + "_Balance"].FromFunction.DisplayName);
			Assert.Equal(BaseType.Multitype, read.Objects["Catalog_Номенклатура"].GetColumn("Производитель").Type);
		}
	}

	public class OneCSystemTests : IDisposable
	{
		private readonly TestOneC _oneC = new TestOneC();
		private readonly ListLogger _logger = new ListLogger();
		private readonly Metadata _metadata;
		private readonly OneCSystem _system;

		public OneCSystemTests()
		{
			// Metadata and OneCSystem each get their own client to the same TestOneC, and the
			// queries below use schemas from this metadata.
			_metadata = (Metadata)Metadata.Load(_oneC.HttpClient());
			_system = new OneCSystem("connection", new Client(_oneC.HttpClient()), _logger);
		}

		public void Dispose()
		{
			_oneC.Dispose();
		}

		/// <summary>
		/// Adds the columns by name through UnionWith, so a repeated name is added once. The result
		/// is whatever OneCSystem.Extract returns, which is null when the request fails, as the
		/// last test shows.
		/// </summary>
		private IData Extract(string schemaName, FilterCollection filters, Function function, params string[] columns)
		{
			var schema = _metadata.GetSchemaByName(schemaName);
			var query = new Query(schema) { Filters = filters, Function = function };
			query.Columns.UnionWith(columns.Select(schema.GetColumn));
			return _system.Extract(query);
		}

		[Fact]
		public void ExtractsFilteredRecordsTablePartsAndRegisterFunctions()
		{
			var schema = _metadata.GetSchemaByName("Catalog_Контрагенты");
			var filters = new FilterCollection();
			filters.Add(new QueryFilter { Column = schema.GetColumn("DeletionMark"), ComparisonType = ComparisonType.Equal, Value = false });
			filters.Add(new QueryFilter { Column = schema.GetColumn("Description"), ComparisonType = ComparisonType.Contain, Value = "ромаш" });

			// Only the accounts query is filtered; the other three return every row the server has
			// for their sets.
			var accounts = Extract("Catalog_Контрагенты", filters, null, "Description", "Ref_Key");
			var rows = Extract("Document_ЗаказКлиента_Товары", null, null, "Ref_Key", "LineNumber", "Количество");
			var prices = Extract("InformationRegister_ЦеныНоменклатуры", null, new Function { Name = "SliceLast" }, "Номенклатура_Key", "Цена");
			var stock = Extract("AccumulationRegister_ОстаткиТоваров_Balance", null, null, "Номенклатура_Key", "КоличествоBalance");

			// Exactly one counterparty meets both DeletionMark eq false and the substring
			// condition.
			Assert.Equal(new object[] { "ООО Ромашка" }, accounts.Entities.Select(e => e.Get(schema.GetColumn("Description"))));
			Assert.Equal(3, rows.Entities.Count);
			// Numeric values come back as double even when whole, such as 2.0 here and 10000.0 for
			// prices.
			Assert.Equal(2.0, rows.Entities[0].Get(rows.Schema.GetColumn("Количество")));
			Assert.Equal(new object[] { 10000.0, 5000.0, 12000.0 }, prices.Entities.Select(e => e.Get(prices.Schema.GetColumn("Цена"))));
			Assert.Equal(new object[] { 8.0, 5.0 }, stock.Entities.Select(e => e.Get(stock.Schema.GetColumn("КоличествоBalance"))));
		}

		[Fact]
		public void InsertsUpdatesPostsAndDeletes()
		{
			var document = _metadata.GetSchemaByName("Document_ЗаказКлиента");
			var keys = new List<IColumn> { document.PrimaryColumn };
			var entity = new CoreEntity(document);
			entity.Set(document.GetColumn("Number"), "T-1");

			// Insert returns the new record's Ref_Key, which is used below to find the record on
			// the server.
			var id = _system.Insert(entity, keys);
			entity.Set(document.GetColumn("Number"), "T-2");
			// A table part is set as a list of dictionaries keyed by column name. After commit,
			// the server line carries the document's Ref_Key and LineNumber 1 even though neither
			// was given.
			entity.Set(document.GetColumn("Товары"), new List<IDictionary<string, object>> { new Dictionary<string, object> { { "Количество", 4 } } });
			_system.Update(entity, keys);
			_system.CallFunction(entity, keys, new Function { Name = "PostDocument" });
			// This is read between CallFunction and Commit; the null asserted below shows posting
			// is not on the server until Commit.
			var beforeCommit = (bool?)_oneC.Server["Document_ЗаказКлиента"].Single(r => (string)r["Ref_Key"] == id)["Posted"];
			_system.Commit();
			// The record is captured before Delete so its fields can be checked after it is gone
			// from the set.
			var record = _oneC.Server["Document_ЗаказКлиента"].Single(r => (string)r["Ref_Key"] == id);
			_system.Delete(entity, keys, false);

			Assert.Null(beforeCommit);
			Assert.Equal("T-2", (string)record["Number"]);
			Assert.True((bool)record["Posted"]);
			Assert.Equal(id, (string)record["Товары"][0]["Ref_Key"]);
			Assert.Equal(1, (int)record["Товары"][0]["LineNumber"]);
			Assert.DoesNotContain(_oneC.Server["Document_ЗаказКлиента"], r => (string)r["Ref_Key"] == id);
			Assert.Empty(_logger.Errors);
		}

		[Fact]
		public void WrongPasswordAndUnknownSetAreLoggedNotThrown()
		{
			// The client is given a wrong password but shares the logger, so its errors show up in
			// _logger.Errors too.
			var denied = new OneCSystem("connection", new Client(_oneC.HttpClient("wrong")), _logger);
			// The schema is built by hand with only a key column and has no matching set on the
			// server, which answers 404.
			var unknown = new Schema { Name = "Catalog_Нет", DisplayName = "Нет", Type = ObjectClass.Catalog };
			unknown.ColumnsMap["Ref_Key"] = new Column { Name = "Ref_Key", Type = BaseType.Guid };

			// Both failures return null from Extract instead of throwing, and the logged message
			// carries the HTTP status code; for the 404 it also carries the set name.
			Assert.Null(denied.Extract(new Query(_metadata.GetSchemaByName("Catalog_Контрагенты"))));
			Assert.Null(_system.Extract(new Query(unknown)));
			Assert.Contains(_logger.Errors, e => e.Contains("401"));
			Assert.Contains(_logger.Errors, e => e.Contains("404") && e.Contains("Catalog_Нет"));
		}
	}
}
