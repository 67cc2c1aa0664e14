/*
 * Records and looks up pairs of matching record ids in the ValmevioSyncHistory table. Rows are
 * stored from the local side's view: LocalId and LocalSchema hold the local record, RemoteId and
 * RemoteSchema the remote one, and RemoteStorageId the remote system's name. Add and GetTargetId
 * swap the column roles when the source is not local. GetTargetId caches found ids per source
 * schema name for the lifetime of the object.
 */
using System.Collections.Generic;
using Integration.Core;
using Terrasoft.Core;
using Terrasoft.Core.DB;

namespace Integration.BpmOnline
{
	public class SyncHistory : ISyncHistory
	{
		private readonly UserConnection _userConnection;
		/// <summary>
		/// The outer key is the source schema name, or an empty string when no schema is given; the
		/// inner map goes from source id to target id. Misses are not cached, so an absent id is
		/// queried again each time.
		/// </summary>
		private readonly IDictionary<string, IDictionary<string, string>> _cache = new Dictionary<string, IDictionary<string, string>>();

		public SyncHistory(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		public void Add(string sourceId, string targetId, ISchema sourceSchema, ISource sourceSystem, ISchema targetSchema,
			ITarget targetSystem)
		{
			string localColumn;
			string remoteColumn;
			string localSchemaColumn;
			string remoteSchemaColumn;
			string remoteStorageId;
			// Example: syncing from the local system to a system named X stores sourceId in
			// LocalId and X in RemoteStorageId. In the reverse direction, sourceId goes into
			// RemoteId and X comes from the source's name.
			if (sourceSystem.IsLocal)
			{
				localColumn = "LocalId";
				remoteColumn = "RemoteId";
				localSchemaColumn = "LocalSchema";
				remoteSchemaColumn = "RemoteSchema";
				remoteStorageId = targetSystem.Name;
			}
			else
			{
				remoteColumn = "LocalId";
				localColumn = "RemoteId";
				remoteSchemaColumn = "LocalSchema";
				localSchemaColumn = "RemoteSchema";
				remoteStorageId = sourceSystem.Name;
			}

			var query = new Insert(_userConnection)
				.Into("ValmevioSyncHistory")
				.Set(localColumn, Column.Parameter(sourceId))
				.Set(remoteColumn, Column.Parameter(targetId))
				.Set(localSchemaColumn, Column.Parameter(sourceSchema.Name))
				.Set(remoteSchemaColumn, Column.Parameter(targetSchema.Name))
				.Set("RemoteStorageId", Column.Parameter(remoteStorageId));
			query.Execute();
		}

		public string GetTargetId(string sourceId, ISchema sourceSchema , ISystem sourceSystem)
		{
			string targetId;
			var localSchema = "";
			if (sourceSchema != null)
			{
				localSchema = sourceSchema.Name;
			}
			if (_cache.TryGetValue(localSchema, out var schemaCache))
			{
				if (schemaCache.TryGetValue(sourceId, out targetId))
				{
					return targetId;
				}
			}
			else
			{
				_cache[localSchema] = new Dictionary<string, string>();
			}
			string localColumn;
			string localSchemaColumn;
			string remoteColumn;
			// The lookup mirrors Add: a local source finds RemoteId by LocalId, and a remote
			// source finds LocalId by RemoteId.
			if (sourceSystem.IsLocal)
			{
				localColumn = "LocalId";
				localSchemaColumn = "LocalSchema";
				remoteColumn = "RemoteId";
			}
			else
			{
				localColumn = "RemoteId";
				localSchemaColumn = "RemoteSchema";
				remoteColumn = "LocalId";
			}
			// Top(1) reads only one row, even if several rows share the id.
			var query = new Select(_userConnection)
					.Top(1)
					.Column(remoteColumn)
					.From("ValmevioSyncHistory")
					.Where(localColumn).IsEqual(Column.Parameter(sourceId));
			// Without a schema, the id alone is matched across all schemas.
			if (localSchema != "")
			{
				query = query.And(localSchemaColumn).IsEqual(Column.Parameter(localSchema));
			}
			targetId = ((Select)query).ExecuteScalar<string>();

			// Null and empty results both come back as null and are not cached.
			if (string.IsNullOrEmpty(targetId))
			{
				return null;
			}
			_cache[localSchema][sourceId] = targetId;
			return targetId;
		}
	}
}
