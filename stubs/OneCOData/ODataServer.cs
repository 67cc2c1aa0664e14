// Stand-in for the 1C:Enterprise OData server (v3, JSON): keeps the records of its configuration in memory and
// answers the requests the 1C connector sends (metadata, reads with $select and $filter, table parts, register
// functions, insert, update, delete, document posting), computing each answer from its records.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OneCOData
{
	public sealed class ODataServer : IDisposable
	{
		private class EntityTypeInfo
		{
			public List<string> Keys = new List<string>();
			public List<string> Properties = new List<string>();
			public List<string> TableParts = new List<string>();
		}

		private readonly HttpListener _listener = new HttpListener();
		private readonly string _prefix;
		private readonly string _authorization;
		private readonly string _metadataXml;
		private readonly Dictionary<string, EntityTypeInfo> _types = new Dictionary<string, EntityTypeInfo>();
		private readonly Dictionary<string, HashSet<string>> _functions = new Dictionary<string, HashSet<string>>();
		private readonly Dictionary<string, List<JObject>> _sets = new Dictionary<string, List<JObject>>();
		private readonly object _sync = new object();
		private Thread _thread;

		public ODataServer(string prefix, string user, string password, string metadataPath, string dataPath)
		{
			_prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
			_authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
			_metadataXml = File.ReadAllText(metadataPath);
			LoadMetadata(XDocument.Parse(_metadataXml));
			var data = JObject.Parse(File.ReadAllText(dataPath));
			foreach (var set in data.Properties())
			{
				_sets[set.Name] = set.Value.Children<JObject>().ToList();
			}
			_listener.Prefixes.Add(_prefix);
		}

		/// <summary>The records of an entity set as they are now.</summary>
		public IList<JObject> this[string set]
		{
			get
			{
				lock (_sync)
				{
					return _sets.TryGetValue(set, out var records) ? records.ToList() : new List<JObject>();
				}
			}
		}

		private void LoadMetadata(XDocument document)
		{
			foreach (var element in document.Descendants().Where(e => e.Name.LocalName == "EntityType"))
			{
				var type = new EntityTypeInfo();
				type.Keys.AddRange(element.Descendants().Where(e => e.Name.LocalName == "PropertyRef").Select(e => (string)e.Attribute("Name")));
				foreach (var property in element.Elements().Where(e => e.Name.LocalName == "Property"))
				{
					var target = ((string)property.Attribute("Type")).StartsWith("Collection(") ? type.TableParts : type.Properties;
					target.Add((string)property.Attribute("Name"));
				}
				_types[(string)element.Attribute("Name")] = type;
				if (!_sets.ContainsKey((string)element.Attribute("Name")))
				{
					_sets[(string)element.Attribute("Name")] = new List<JObject>();
				}
			}
			foreach (var function in document.Descendants().Where(e => e.Name.LocalName == "FunctionImport"))
			{
				var binding = function.Elements().FirstOrDefault(e => (string)e.Attribute("Name") == "bindingParameter");
				if (binding != null)
				{
					var set = ((string)binding.Attribute("Type")).Split('.').Last();
					if (!_functions.TryGetValue(set, out var names))
					{
						_functions[set] = names = new HashSet<string>();
					}
					names.Add((string)function.Attribute("Name"));
				}
			}
		}

		public void Start()
		{
			_listener.Start();
			_thread = new Thread(Listen) { IsBackground = true };
			_thread.Start();
		}

		public void Dispose()
		{
			if (_listener.IsListening)
			{
				_listener.Stop();
			}
			_listener.Close();
		}

		private void Listen()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = _listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				try
				{
					lock (_sync)
					{
						Handle(context);
					}
				}
				catch (Exception e)
				{
					TryRespond(context, 500, Error(e.Message));
				}
			}
		}

		private void Handle(HttpListenerContext context)
		{
			var request = context.Request;
			if (request.Headers["Authorization"] != _authorization)
			{
				context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"1C\"");
				Respond(context, 401, Error("Не пройдена аутентификация"));
				return;
			}
			var rawUrl = request.RawUrl;
			var queryStart = rawUrl.IndexOf('?');
			var path = Uri.UnescapeDataString(queryStart < 0 ? rawUrl : rawUrl.Substring(0, queryStart));
			var query = ParseQuery(queryStart < 0 ? "" : rawUrl.Substring(queryStart + 1));
			var basePath = Uri.UnescapeDataString(new Uri(_prefix).AbsolutePath);
			var relative = path.StartsWith(basePath) ? path.Substring(basePath.Length).Trim('/') : null;
			if (relative == "$metadata")
			{
				Respond(context, 200, _metadataXml, "application/xml");
				return;
			}
			var match = relative == null ? Match.Empty : Regex.Match(relative, @"^(?<set>[^/(]+)(\((?<keys>[^)]*)\))?(/(?<op>[^/(]+)(\(\))?)?$");
			var set = match.Groups["set"].Value;
			if (!match.Success || !_types.ContainsKey(set))
			{
				Respond(context, 404, Error("Не найден объект " + relative));
				return;
			}
			var keys = match.Groups["keys"].Success ? match.Groups["keys"].Value : null;
			var op = match.Groups["op"].Success ? match.Groups["op"].Value : null;
			JObject body = null;
			if (request.HttpMethod == "POST" || request.HttpMethod == "PATCH")
			{
				using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
				{
					try
					{
						body = JToken.Parse(reader.ReadToEnd()) as JObject;
					}
					catch (JsonException)
					{
					}
				}
				if (body == null)
				{
					Respond(context, 400, Error("Тело запроса должно быть объектом JSON"));
					return;
				}
			}
			if (keys == null && request.HttpMethod == "GET")
			{
				var records = op == null ? _sets[set] : CallFunction(set, op);
				if (records == null)
				{
					Respond(context, 404, Error("Не найдена функция " + op));
					return;
				}
				// Only $select and $filter shape the answer here, and it is always JSON. The 1C
				// server also applies $top, $skip and $orderby, and answers in Atom XML unless
				// JSON is asked for with $format=json.
				var value = new JArray(Select(records, query.TryGetValue("$select", out var s) ? s : null,
					query.TryGetValue("$filter", out var f) ? f : null));
				Respond(context, 200, new JObject { ["odata.metadata"] = _prefix + "$metadata#" + set, ["value"] = value }.ToString());
				return;
			}
			if (keys == null && request.HttpMethod == "POST")
			{
				var record = new JObject();
				if (_types[set].Keys.Contains("Ref_Key") && body["Ref_Key"] == null)
				{
					record["Ref_Key"] = Guid.NewGuid().ToString();
				}
				Merge(set, record, body);
				_sets[set].Add(record);
				Respond(context, 201, record.ToString());
				return;
			}
			var found = keys == null ? null : _sets[set].FirstOrDefault(r => IsKeyMatch(set, r, keys));
			if (found == null)
			{
				Respond(context, 404, Error("Не найдена запись " + relative));
				return;
			}
			if (request.HttpMethod == "GET" && op == "Post")
			{
				found["Posted"] = true;
			}
			else if (request.HttpMethod == "PATCH" && op == null)
			{
				Merge(set, found, body);
			}
			else if (request.HttpMethod == "DELETE" && op == null)
			{
				_sets[set].Remove(found);
			}
			else if (request.HttpMethod != "GET" || op != null)
			{
				Respond(context, 405, Error("Метод не поддерживается"));
				return;
			}
			Respond(context, 200, found.ToString());
		}

		private static Dictionary<string, string> ParseQuery(string query)
		{
			var result = new Dictionary<string, string>();
			foreach (var part in query.Split('&').Where(p => p.Length > 0))
			{
				var index = part.IndexOf('=');
				var name = Uri.UnescapeDataString(index < 0 ? part : part.Substring(0, index));
				result[name] = index < 0 ? "" : Uri.UnescapeDataString(part.Substring(index + 1));
			}
			return result;
		}

		private void Merge(string set, JObject record, JObject body)
		{
			foreach (var property in body.Properties())
			{
				if (_types[set].TableParts.Contains(property.Name) && property.Value is JArray rows)
				{
					var lineNumber = 0;
					record[property.Name] = new JArray(rows.Children<JObject>().Select(row =>
					{
						var copy = (JObject)row.DeepClone();
						copy["Ref_Key"] = record["Ref_Key"] ?? body["Ref_Key"];
						lineNumber++;
						if (copy["LineNumber"] == null || copy["LineNumber"].Type == JTokenType.Null)
						{
							copy["LineNumber"] = lineNumber;
						}
						return copy;
					}));
				}
				else
				{
					record[property.Name] = property.Value.DeepClone();
				}
			}
		}

		private bool IsKeyMatch(string set, JObject record, string keys)
		{
			var pairs = keys.Contains('=')
				? keys.Split(',').Select(p => p.Split(new[] { '=' }, 2)).ToList()
				: new List<string[]> { new[] { _types[set].Keys[0], keys } };
			// Key values are OData literals: guid'...', datetime'...', 'text', numbers, true, false.
			return pairs.All(p => Regex.IsMatch(p[1].Trim(), @"^((guid|datetime)?'.*'|-?[0-9.]+|true|false)$") && SameValue(record[p[0].Trim()], Regex.Replace(p[1].Trim(), @"^(guid|datetime)?'(.*)'$", "$2")));
		}

		private static bool SameValue(JToken token, string value)
		{
			if (token == null || token.Type == JTokenType.Null)
			{
				return string.IsNullOrEmpty(value);
			}
			if (Guid.TryParse(token.ToString(), out var guid) && Guid.TryParse(value, out var valueGuid))
			{
				return guid == valueGuid;
			}
			if (token.Type == JTokenType.Date && DateTime.TryParse(value, out var date))
			{
				return (DateTime)token == date;
			}
			return string.Equals(token.ToString(), value, StringComparison.OrdinalIgnoreCase);
		}

		private List<JObject> CallFunction(string set, string function)
		{
			if (!_functions.TryGetValue(set, out var names) || !names.Contains(function))
			{
				return null;
			}
			var records = _sets[set];
			if (function == "SliceLast")
			{
				var dimensions = _types[set].Keys.Where(k => k != "Period").ToList();
				return records.GroupBy(r => string.Join("|", dimensions.Select(d => r[d]?.ToString())))
					.Select(g => g.OrderByDescending(r => (DateTime)r["Period"]).First()).ToList();
			}
			if (function == "Balance" && _types.TryGetValue(set + "_Balance", out var balanceType))
			{
				var dimensions = balanceType.Properties.Where(p => !p.EndsWith("Balance")).ToList();
				var resources = balanceType.Properties.Where(p => p.EndsWith("Balance")).ToList();
				return records.GroupBy(r => string.Join("|", dimensions.Select(d => r[d]?.ToString()))).Select(g =>
				{
					var balance = new JObject();
					dimensions.ForEach(d => balance[d] = g.First()[d]);
					resources.ForEach(res => balance[res] = g.Sum(r =>
						((string)r["RecordType"] == "Expense" ? -1 : 1) * ((double?)r[res.Substring(0, res.Length - "Balance".Length)] ?? 0)));
					return balance;
				}).ToList();
			}
			return null;
		}

		private static IEnumerable<JObject> Select(IEnumerable<JObject> records, string select, string filter)
		{
			var columns = string.IsNullOrWhiteSpace(select) ? null : select.Split(',').Select(c => c.Trim()).ToList();
			var condition = string.IsNullOrWhiteSpace(filter) ? (r, row) => true : new FilterParser(filter).Parse();
			var tablePart = columns?.FirstOrDefault(c => c.Contains('/'))?.Split('/')[0];
			foreach (var record in records)
			{
				if (tablePart == null)
				{
					if (condition(record, null))
					{
						yield return Project(record, columns);
					}
					continue;
				}
				var rowColumns = columns.Where(c => c.StartsWith(tablePart + "/")).Select(c => c.Substring(tablePart.Length + 1)).ToList();
				var rows = (record[tablePart] as JArray)?.Children<JObject>().Where(row => condition(record, row)).ToList();
				if (rows != null && rows.Count > 0)
				{
					var result = Project(record, columns.Where(c => !c.Contains('/')).ToList());
					result[tablePart] = new JArray(rows.Select(row => Project(row, rowColumns)));
					yield return result;
				}
			}
		}

		private static JObject Project(JObject record, List<string> columns)
		{
			if (columns == null)
			{
				return (JObject)record.DeepClone();
			}
			var result = new JObject();
			foreach (var column in columns)
			{
				result[column] = record[column]?.DeepClone() ?? JValue.CreateNull();
			}
			return result;
		}

		private static string Error(string message)
		{
			return new JObject
			{
				["odata.error"] = new JObject { ["code"] = "-1", ["message"] = new JObject { ["lang"] = "ru", ["value"] = message } }
			}.ToString();
		}

		private static void Respond(HttpListenerContext context, int status, string body, string contentType = "application/json")
		{
			var bytes = Encoding.UTF8.GetBytes(body);
			context.Response.StatusCode = status;
			context.Response.ContentType = contentType + ";charset=utf-8";
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		private static void TryRespond(HttpListenerContext context, int status, string body)
		{
			try
			{
				Respond(context, status, body);
			}
			catch (Exception)
			{
			}
		}
	}
}
