/*
 * Records and looks up links between the ids of the same record in the local system and in a
 * remote storage, kept in SmrSyncHistory. Add and GetTargetId both choose columns by which side is
 * local, so the local id always lands in LocalId and RemoteStorageId holds the other system's
 * name; one row therefore serves lookups in both directions. GetTargetId caches ids it finds for
 * as long as the instance lives.
 */
using System.Collections.Generic;
using BPMSoft.Core;
using BPMSoft.Core.DB;
using Integration.Core;

namespace Integration.BpmCrm
{
    public class SyncHistory : ISyncHistory
    {
        private readonly UserConnection _userConnection;

        /// <summary>
        /// Maps a schema name (empty when no schema is given) to source id, then to target id. It
        /// holds only successful lookups; Add does not fill it.
        /// </summary>
        private readonly IDictionary<string, IDictionary<string, string>> _cache =
            new Dictionary<string, IDictionary<string, string>>();

        public SyncHistory(UserConnection userConnection)
        {
            _userConnection = userConnection;
        }

        public void Add(string sourceId, string targetId, ISchema sourceSchema, ISource sourceSystem, ISchema targetSchema, ITarget targetSystem)
        {
            string localIdColumnName;
            string remoteIdColumnName;
            string localSchemaColumnName;
            string remoteSchemaColumnName;
            string remoteStorageName;

            // Example: a local record with id A synced to target id B in system X writes
            // LocalId=A, RemoteId=B, RemoteStorageId=X. Syncing from X to local swaps the columns,
            // so the local id still goes to LocalId.
            if (sourceSystem.IsLocal)
            {
                localIdColumnName = "LocalId";
                remoteIdColumnName = "RemoteId";
                localSchemaColumnName = "LocalSchema";
                remoteSchemaColumnName = "RemoteSchema";
                remoteStorageName = targetSystem.Name;
            }
            else
            {
                localIdColumnName = "RemoteId";
                remoteIdColumnName = "LocalId";
                localSchemaColumnName = "RemoteSchema";
                remoteSchemaColumnName = "LocalSchema";
                remoteStorageName = sourceSystem.Name;
            }
            var insert = new Insert(_userConnection)
                    .Into("SmrSyncHistory")
                    .Set(localIdColumnName, Column.Parameter(sourceId))
                    .Set(remoteIdColumnName, Column.Parameter(targetId))
                    .Set(localSchemaColumnName, Column.Parameter(sourceSchema.Name))
                    .Set(remoteSchemaColumnName, Column.Parameter(targetSchema.Name))
                    .Set("RemoteStorageId", Column.Parameter(remoteStorageName));

            insert.Execute();
        }

        public string GetTargetId(string sourceId, ISchema sourceSchema, ISystem sourceSystem, ISystem targetSystem)
        {
            string targetId;
            string schemaName = "";
            if (sourceSchema != null)
                schemaName = sourceSchema.Name;
            // Cache keys leave out the system pair, so one instance should serve a single source
            // and target system.
            if (_cache.TryGetValue(schemaName, out var idLookup))
            {
                if (idLookup.TryGetValue(sourceId, out targetId))
                    return targetId;
            }
            else
            {
                _cache[schemaName] = new Dictionary<string, string>();
            }
            
            string idColumn;
            string schemaColumn;
            string targetIdColumn;
            string remoteStorageName;

            if(sourceSystem.IsLocal)
            {
                idColumn = "LocalId";
                schemaColumn = "LocalSchema";
                targetIdColumn = "RemoteId";
                remoteStorageName = targetSystem.Name;
            } 
            else
            {
                idColumn = "RemoteId";
                schemaColumn = "RemoteSchema";
                targetIdColumn = "LocalId";
                remoteStorageName = sourceSystem.Name;
            }
            // Top(1) without ordering takes any one match when several rows link the same id. The
            // schema filter is added only when a schema was given, so a null schema matches rows
            // of any schema.
            var select = new Select(_userConnection)
                .Top(1)
                .Column(targetIdColumn)
                .From("SmrSyncHistory")
                .Where(idColumn).IsEqual(Column.Parameter(sourceId))
                .And("RemoteStorageId").IsEqual(Column.Parameter(remoteStorageName)) as Select;
            if (schemaName != "")
            {
                select = select.And(schemaColumn).IsEqual(Column.Parameter(schemaName)) as Select;
            }
            targetId = select.ExecuteScalar<string>();
            // Misses, including an empty stored id, return null and are not cached, so a later
            // call queries again and can see rows added since.
            if (string.IsNullOrEmpty(targetId))
                return null;
            _cache[schemaName][sourceId] = targetId;
            return targetId;
        }
    }
}
