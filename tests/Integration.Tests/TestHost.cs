/*
 * Builds integration-test fixtures: a throwaway PostgreSQL database loaded from two SQL scripts,
 * an in-process OData server on a loopback port, and a message channel that records what is posted
 * to it. TestDatabase takes its server, credentials and other settings from the default
 * UserConnection string, so that server must be reachable before construction. Disposing the
 * database drops it, and disposing TestOneC disposes its server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BPMSoft.Core;
using BPMSoft.Messaging.Common;
using Npgsql;
using OneCOData;

namespace Integration.Tests
{
	/// <summary>A fresh database from host.sql and schema.sql on the server that scripts/db.sh started.</summary>
	public sealed class TestDatabase : IDisposable
	{
		private readonly string _adminConnectionString;
		/// <summary>
		/// Twelve hex characters of a new GUID keep databases from separate runs apart.
		/// </summary>
		private readonly string _name = "smr1c_test_" + Guid.NewGuid().ToString("N").Substring(0, 12);

		public TestDatabase()
		{
			// The new database does not exist yet, so administrative commands connect to the
			// "postgres" maintenance database instead.
			var builder = new NpgsqlConnectionStringBuilder(new UserConnection().ConnectionString) { Database = "postgres" };
			_adminConnectionString = builder.ConnectionString;
			Admin($"CREATE DATABASE \"{_name}\"");
			builder.Database = _name;
			ConnectionString = builder.ConnectionString;
			// Both scripts run as one batch on the new database, host.sql first, so schema.sql can
			// rely on what host.sql creates.
			Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "host.sql")) +
				File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
			UserConnection = new UserConnection(ConnectionString);
		}

		public string ConnectionString { get; }

		public UserConnection UserConnection { get; }

		public void Execute(string sql, params object[] args)
		{
			using (var connection = new NpgsqlConnection(ConnectionString))
			{
				connection.Open();
				Command(connection, sql, args).ExecuteNonQuery();
			}
		}

		public List<object[]> Rows(string sql, params object[] args)
		{
			var rows = new List<object[]>();
			using (var connection = new NpgsqlConnection(ConnectionString))
			{
				connection.Open();
				using (var reader = Command(connection, sql, args).ExecuteReader())
				{
					while (reader.Read())
					{
						var row = new object[reader.FieldCount];
						reader.GetValues(row);
						// DBNull becomes null so tests can compare values with plain null.
						rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
					}
				}
			}
			return rows;
		}

		public object Scalar(string sql, params object[] args)
		{
			// Returns null both when there is no row and when the first column is NULL.
			return Rows(sql, args).FirstOrDefault()?[0];
		}

		private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, object[] args)
		{
			var command = new NpgsqlCommand(sql, connection);
			for (int i = 0; i < args.Length; i++)
			{
				// Arguments are named p0, p1 and so on in order, so SQL text refers to them as
				// @p0, @p1.
				command.Parameters.AddWithValue("p" + i, args[i]);
			}
			return command;
		}

		private void Admin(string sql)
		{
			using (var connection = new NpgsqlConnection(_adminConnectionString))
			{
				connection.Open();
				new NpgsqlCommand(sql, connection).ExecuteNonQuery();
			}
		}

		public void Dispose()
		{
			// Clearing the pools first stops idle pooled connections from keeping the database
			// open, and FORCE ends any sessions that remain.
			NpgsqlConnection.ClearAllPools();
			Admin($"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)");
		}
	}

	/// <summary>The 1C stand-in started in-process on a free loopback port, with its sample configuration.</summary>
	public sealed class TestOneC : IDisposable
	{
		public const string User = "odata";
		public const string Password = "secret";

		public TestOneC()
		{
			// Port 0 lets the operating system choose a free port, which is read back and then
			// released for the server to bind.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			Url = $"http://127.0.0.1:{port}/base/odata/standard.odata";
			Server = new ODataServer(Url + "/", User, Password, Path.Combine(AppContext.BaseDirectory, "metadata.xml"),
				Path.Combine(AppContext.BaseDirectory, "data.json"));
			Server.Start();
		}

		public string Url { get; }

		public ODataServer Server { get; }

		/// <summary>
		/// Passing another password builds a client whose credentials the server should reject.
		/// </summary>
		public Odata.HttpClient HttpClient(string password = Password)
		{
			return new Odata.HttpClient(new Uri(Url + "/"), new NetworkCredential(User, password));
		}

		public void Dispose()
		{
			Server.Dispose();
		}
	}

	public class RecordingChannel : IMsgChannel
	{
		public List<string> Messages { get; } = new List<string>();

		public void PostMessage(IMsg message)
		{
			// Posts may arrive on several threads, so additions to the shared list are serialized.
			lock (Messages)
			{
				Messages.Add(message.Header.Sender + " " + message.Body);
			}
		}
	}
}
