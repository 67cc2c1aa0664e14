// Stand-in for the BPMSoft platform (BPMSoft.Core, BPMSoft.Core.DB): only the members the 1C connector calls.
// The query builders render parameterised SQL with quoted identifiers and run it on PostgreSQL through Npgsql.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using BPMSoft.Core.DB;
using BPMSoft.Core.Entities;
using Npgsql;

namespace BPMSoft.Core
{
	/// <summary>
	/// Unlike the platform's UserConnection, which the application creates and initialises for a
	/// user session, this one needs only a connection string. It takes the argument, else the
	/// BPMSOFT_DB environment variable, else a local PostgreSQL database, and each
	/// EnsureDBConnection call opens a new connection.
	/// </summary>
	public class UserConnection
	{
		public const string ConnectionStringVariable = "BPMSOFT_DB";

		public const string DefaultConnectionString =
			"Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=smr1c";

		public UserConnection(string connectionString = null)
		{
			ConnectionString = connectionString
				?? Environment.GetEnvironmentVariable(ConnectionStringVariable) ?? DefaultConnectionString;
			EntitySchemaManager = new EntitySchemaManager(this);
			ProcessEngine = new ProcessEngine(this);
		}

		public string ConnectionString { get; }

		public EntitySchemaManager EntitySchemaManager { get; }

		public AppConnection AppConnection { get; } = new AppConnection();

		public DBEngine DBEngine { get; } = new DBEngine();

		public ProcessEngine ProcessEngine { get; }

		public DBExecutor EnsureDBConnection()
		{
			return new DBExecutor(ConnectionString);
		}
	}

	public class AppConnection
	{
		public int MaxEntityRowCount { get; set; } = 20000;
	}

	public class DBEngine
	{
		public string SystemPackageName => "public";
	}

	/// <summary>Runs the processes that the host registered, by name.</summary>
	public class ProcessEngine
	{
		public ProcessEngine(UserConnection userConnection)
		{
			ProcessExecutor = new ProcessExecutor(userConnection);
		}

		public ProcessExecutor ProcessExecutor { get; }
	}

	/// <summary>
	/// The platform's ProcessExecutor runs process schemas from the configuration. This stub runs
	/// only delegates added with Register: a later Register of the same name replaces the earlier
	/// one, and an unregistered name throws InvalidOperationException.
	/// </summary>
	public class ProcessExecutor
	{
		private readonly UserConnection _userConnection;
		private readonly Dictionary<string, Action<UserConnection, IDictionary<string, object>>> _processes =
			new Dictionary<string, Action<UserConnection, IDictionary<string, object>>>();

		public ProcessExecutor(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		public void Register(string processSchemaName, Action<UserConnection, IDictionary<string, object>> process)
		{
			_processes[processSchemaName] = process;
		}

		public void Execute(string processSchemaName, IDictionary<string, object> parameters = null)
		{
			if (!_processes.TryGetValue(processSchemaName, out var process))
			{
				throw new InvalidOperationException($"Процесс {processSchemaName} не найден");
			}
			process(_userConnection, parameters ?? new Dictionary<string, object>());
		}
	}
}

namespace BPMSoft.Core.DB
{
	public sealed class DBExecutor : IDisposable
	{
		internal DBExecutor(string connectionString)
		{
			Connection = new NpgsqlConnection(connectionString);
			Connection.Open();
		}

		internal NpgsqlConnection Connection { get; }

		public void Dispose()
		{
			Connection.Dispose();
		}
	}

	/// <summary>An expression in a query: a column, a parameter or a function; renders itself into SQL.</summary>
	public class QueryColumnExpression
	{
		private readonly Func<List<object>, string> _render;

		internal QueryColumnExpression(Func<List<object>, string> render)
		{
			_render = render;
		}

		internal string Render(List<object> args)
		{
			return _render(args);
		}

		internal static string Quote(string name)
		{
			return "\"" + name.Replace("\"", "\"\"") + "\"";
		}

		internal static string Quote(string alias, string name)
		{
			return alias == null ? Quote(name) : Quote(alias) + "." + Quote(name);
		}

		internal static object ToDbValue(object value)
		{
			if (value == null)
			{
				return DBNull.Value;
			}
			return value is Enum ? Convert.ToInt32(value) : value;
		}
	}

	public static class Column
	{
		public static QueryColumnExpression Parameter(object value)
		{
			return new QueryColumnExpression(args =>
			{
				args.Add(QueryColumnExpression.ToDbValue(value));
				return "@p" + (args.Count - 1);
			});
		}

		public static QueryColumnExpression Const(object value)
		{
			return Parameter(value);
		}

		public static QueryColumnExpression[] Parameters(IEnumerable values)
		{
			return values.Cast<object>().Select(Parameter).ToArray();
		}

		internal static QueryColumnExpression SourceColumn(string alias, string name)
		{
			return new QueryColumnExpression(args => QueryColumnExpression.Quote(alias, name));
		}
	}

	public static class Func
	{
		public static QueryColumnExpression Count(string columnName)
		{
			return new QueryColumnExpression(args => "COUNT(" + QueryColumnExpression.Quote(columnName) + ")");
		}
	}

	public static class HintsHelper
	{
		/// <summary>No-lock hints have nothing to do on PostgreSQL.</summary>
		public static void SpecifyNoLockHints(Select select)
		{
		}
	}

	public static class DBUtilities
	{
		public static Stream GetStreamValue(IDataReader reader, string columnName)
		{
			var value = reader[columnName];
			return value is byte[] bytes ? new MemoryStream(bytes) : null;
		}
	}

	public class QueryCondition
	{
		private readonly Query _owner;
		private readonly List<Func<List<object>, string>> _target;
		private readonly string _left;

		internal QueryCondition(Query owner, List<Func<List<object>, string>> target, string left)
		{
			_owner = owner;
			_target = target;
			_left = left;
		}

		private Query Add(Func<List<object>, string> right)
		{
			_target.Add(args => _left + right(args));
			return _owner;
		}

		public Query IsEqual(QueryColumnExpression value)
		{
			return Add(args => " = " + value.Render(args));
		}

		public Query IsEqual(string alias, string column)
		{
			return Add(args => " = " + QueryColumnExpression.Quote(alias, column));
		}

		public Query In(IEnumerable<QueryColumnExpression> values)
		{
			return Add(args =>
			{
				var items = values.Select(v => v.Render(args)).ToList();
				return items.Count == 0 ? " IS NULL AND FALSE" : " IN (" + string.Join(", ", items) + ")";
			});
		}
	}

	public class QueryCondition<T> : QueryCondition where T : Query
	{
		internal QueryCondition(Query owner, List<Func<List<object>, string>> target, string left) : base(owner, target, left)
		{
		}

		public new T IsEqual(QueryColumnExpression value)
		{
			return (T)base.IsEqual(value);
		}

		public new T IsEqual(string alias, string column)
		{
			return (T)base.IsEqual(alias, column);
		}

		public new T In(IEnumerable<QueryColumnExpression> values)
		{
			return (T)base.In(values);
		}
	}

	public abstract class Query
	{
		internal readonly List<object> Arguments = new List<object>();
		internal readonly List<Func<List<object>, string>> Conditions = new List<Func<List<object>, string>>();

		protected Query(UserConnection userConnection)
		{
			UserConnection = userConnection;
		}

		public UserConnection UserConnection { get; }

		public QueryCondition Where(string column)
		{
			return Where(null, column);
		}

		public QueryCondition Where(string alias, string column)
		{
			return new QueryCondition<Query>(this, Conditions, QueryColumnExpression.Quote(alias, column));
		}

		public QueryCondition And(string column)
		{
			return Where(null, column);
		}

		public QueryCondition And(string alias, string column)
		{
			return Where(alias, column);
		}

		internal abstract string BuildSql();

		protected string WhereSql()
		{
			return Conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", Conditions.Select(c => c(Arguments)));
		}

		internal NpgsqlCommand CreateCommand(NpgsqlConnection connection)
		{
			Arguments.Clear();
			return CreateCommand(connection, BuildSql(), Arguments);
		}

		internal static NpgsqlCommand CreateCommand(NpgsqlConnection connection, string sql, List<object> arguments)
		{
			var command = new NpgsqlCommand(sql, connection);
			for (int i = 0; i < arguments.Count; i++)
			{
				command.Parameters.AddWithValue("p" + i, arguments[i]);
			}
			return command;
		}

		public int Execute()
		{
			using (var executor = UserConnection.EnsureDBConnection())
			using (var command = CreateCommand(executor.Connection))
			{
				return command.ExecuteNonQuery();
			}
		}
	}

	public abstract class Query<T> : Query where T : Query<T>
	{
		protected Query(UserConnection userConnection) : base(userConnection)
		{
		}

		public new QueryCondition<T> Where(string column)
		{
			return Where(null, column);
		}

		public new QueryCondition<T> Where(string alias, string column)
		{
			return new QueryCondition<T>(this, Conditions, QueryColumnExpression.Quote(alias, column));
		}

		public new QueryCondition<T> And(string column)
		{
			return Where(null, column);
		}

		public new QueryCondition<T> And(string alias, string column)
		{
			return Where(alias, column);
		}
	}

	public class Select : Query<Select>
	{
		private readonly List<QueryColumnExpression> _columns = new List<QueryColumnExpression>();
		private readonly List<string[]> _sources = new List<string[]>();
		private int _top;
		private bool _distinct;

		public Select(UserConnection userConnection) : base(userConnection)
		{
		}

		public Select Column(string name)
		{
			return Column(null, name);
		}

		public Select Column(string alias, string name)
		{
			return Column(BPMSoft.Core.DB.Column.SourceColumn(alias, name));
		}

		public Select Column(QueryColumnExpression expression)
		{
			_columns.Add(expression);
			return this;
		}

		public Select Top(int count)
		{
			_top = count;
			return this;
		}

		public Select Distinct()
		{
			_distinct = true;
			return this;
		}

		public Select From(string table)
		{
			_sources.Add(new[] { "FROM", table, null, null });
			return this;
		}

		public Select InnerJoin(string table)
		{
			_sources.Add(new[] { "INNER JOIN", table, null, null });
			return this;
		}

		public Select As(string alias)
		{
			_sources.Last()[2] = alias;
			return this;
		}

		public QueryCondition<Select> On(string alias, string column)
		{
			var joinConditions = new List<Func<List<object>, string>>();
			var source = _sources.Last();
			var condition = new QueryCondition<Select>(this, joinConditions, QueryColumnExpression.Quote(alias, column));
			_joinConditions[source] = joinConditions;
			return condition;
		}

		private readonly Dictionary<string[], List<Func<List<object>, string>>> _joinConditions =
			new Dictionary<string[], List<Func<List<object>, string>>>();

		internal override string BuildSql()
		{
			var columns = string.Join(", ", _columns.Select(c => c.Render(Arguments)));
			var sources = string.Join(" ", _sources.Select(s =>
				s[0] + " " + QueryColumnExpression.Quote(s[1]) + (s[2] == null ? "" : " AS " + QueryColumnExpression.Quote(s[2]))
				+ (_joinConditions.TryGetValue(s, out var on) ? " ON " + string.Join(" AND ", on.Select(c => c(Arguments))) : "")));
			return "SELECT " + (_distinct ? "DISTINCT " : "") + columns + " " + sources + WhereSql()
				+ (_top > 0 ? " LIMIT " + _top : "");
		}

		public IDataReader ExecuteReader(DBExecutor dbExecutor)
		{
			using (var command = CreateCommand(dbExecutor.Connection))
			{
				return command.ExecuteReader();
			}
		}

		public T ExecuteScalar<T>()
		{
			using (var executor = UserConnection.EnsureDBConnection())
			using (var command = CreateCommand(executor.Connection))
			{
				var value = command.ExecuteScalar();
				if (value == null || value is DBNull)
				{
					return default(T);
				}
				return typeof(T) == typeof(string) ? (T)(object)value.ToString() : (T)Convert.ChangeType(value, typeof(T));
			}
		}
	}

	public class Insert : Query<Insert>
	{
		private readonly List<List<KeyValuePair<string, QueryColumnExpression>>> _rows =
			new List<List<KeyValuePair<string, QueryColumnExpression>>>();
		private string _table;

		public Insert(UserConnection userConnection) : base(userConnection)
		{
		}

		public Insert Into(string table)
		{
			_table = table;
			return this;
		}

		public Insert Values()
		{
			_rows.Add(new List<KeyValuePair<string, QueryColumnExpression>>());
			return this;
		}

		public Insert Set(string column, QueryColumnExpression value)
		{
			if (_rows.Count == 0)
			{
				Values();
			}
			_rows.Last().Add(new KeyValuePair<string, QueryColumnExpression>(column, value));
			return this;
		}

		internal override string BuildSql()
		{
			var rows = _rows.Where(r => r.Count > 0).ToList();
			var columns = string.Join(", ", rows[0].Select(p => QueryColumnExpression.Quote(p.Key)));
			var values = rows.Select(r => "(" + string.Join(", ", r.Select(p => p.Value.Render(Arguments))) + ")");
			return "INSERT INTO " + QueryColumnExpression.Quote(_table) + " (" + columns + ") VALUES " + string.Join(", ", values);
		}
	}

	public class Update : Query<Update>
	{
		private readonly List<KeyValuePair<string, QueryColumnExpression>> _set =
			new List<KeyValuePair<string, QueryColumnExpression>>();
		private readonly string _table;

		public Update(UserConnection userConnection, string table) : base(userConnection)
		{
			_table = table;
		}

		public Update Set(string column, QueryColumnExpression value)
		{
			_set.Add(new KeyValuePair<string, QueryColumnExpression>(column, value));
			return this;
		}

		internal override string BuildSql()
		{
			var set = string.Join(", ", _set.Select(p => QueryColumnExpression.Quote(p.Key) + " = " + p.Value.Render(Arguments)));
			return "UPDATE " + QueryColumnExpression.Quote(_table) + " SET " + set + WhereSql();
		}
	}

	public class Delete : Query<Delete>
	{
		private string _table;

		public Delete(UserConnection userConnection) : base(userConnection)
		{
		}

		public Delete From(string table)
		{
			_table = table;
			return this;
		}

		internal override string BuildSql()
		{
			return "DELETE FROM " + QueryColumnExpression.Quote(_table) + WhereSql();
		}
	}

	public class StoredProcedure : Query<StoredProcedure>
	{
		private readonly string _name;
		private readonly List<QueryColumnExpression> _parameters = new List<QueryColumnExpression>();

		public StoredProcedure(UserConnection userConnection, string name) : base(userConnection)
		{
			_name = name;
		}

		public string PackageName { get; set; }

		/// <summary>
		/// The name is ignored in this stub, unlike the platform, which binds parameters by name.
		/// Values go in by position in the order added, so they must follow the procedure's
		/// declared order.
		/// </summary>
		public StoredProcedure WithParameter(string name, object value)
		{
			_parameters.Add(Column.Parameter(value));
			return this;
		}

		internal override string BuildSql()
		{
			var procedure = string.IsNullOrEmpty(PackageName) ? QueryColumnExpression.Quote(_name) : QueryColumnExpression.Quote(PackageName, _name);
			return "CALL " + procedure + "(" + string.Join(", ", _parameters.Select(p => p.Render(Arguments))) + ")";
		}
	}
}
