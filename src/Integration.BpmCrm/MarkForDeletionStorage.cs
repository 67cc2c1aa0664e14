/*
 * Keeps a queue table, SmrMarkForDeletionEntity, of sync-history links that are waiting for
 * mark-for-deletion handling. AddToMarkForDeletion finds the history links of one local record
 * that belong to an active BPM-to-1C sync object with MarkForDeletion set, and copies them into
 * the queue. GetDeletedEntities reads the queue back. IsExistEntityInSyncHistory checks whether a
 * queued link is still in SmrSyncHistory. DeleteMarkForDeletionEntity removes a handled row by its
 * Id.
 */
using System;
using System.Collections.Generic;
using BPMSoft.Core;
using BPMSoft.Core.DB;

namespace Integration.BpmCrm
{
    public class MarkForDeletionStorage
    {
        private readonly UserConnection _userConnection;

        public MarkForDeletionStorage(UserConnection userConnection)
        {
            _userConnection = userConnection;
        }

        /// <summary>
        /// Returns early when no matching link exists, which also keeps SaveMarkForDeletionEntities
        /// from running an insert with no value rows.
        /// </summary>
        public void AddToMarkForDeletion(string schema, Guid id)
        {
            var entities = GetMarkForDeletionEntities(schema, id);
            if (entities.Count == 0)
            {
                return;
            }

            SaveMarkForDeletionEntities(entities);
        }

        public IList<MarkForDeletionEntity> GetDeletedEntities()
        {
            var list = new List<MarkForDeletionEntity>(2);
            // Reads the whole queue with no filter. Columns are read by position, so the reader
            // indexes below must follow this column order.
            var select = new Select(_userConnection)
                .Column("LocalId")
                .Column("RemoteId")
                .Column("LocalSchema")
                .Column("RemoteSchema")
                .Column("RemoteStorageId")
                .Column("Id")
                .From("SmrMarkForDeletionEntity") as Select;
            HintsHelper.SpecifyNoLockHints(select);
           
            using (var dbExecutor = _userConnection.EnsureDBConnection())
            {
                using (var reader = select.ExecuteReader(dbExecutor))
                {
                    while (reader.Read()) 
                    {        
                        // GetString throws on a NULL column, so every queued row needs all five
                        // text columns filled.
                        list.Add(new MarkForDeletionEntity {
                            LocalId = reader.GetString(0),
                            RemoteId = reader.GetString(1),
                            LocalSchema = reader.GetString(2),
                            RemoteSchema = reader.GetString(3),
                            RemoteStorageId = reader.GetString(4),
                            Id = reader.GetGuid(5)
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// The join compares the setting's ConnectionId with SmrSyncHistory.RemoteStorageId, which
        /// SyncHistory.Add fills with the remote system's name, so links match only when those two
        /// values are equal. Distinct collapses the duplicates that arise when several qualifying
        /// sync objects share one connection. Id is not read, so these entities keep a default Id.
        /// </summary>
        private IList<MarkForDeletionEntity> GetMarkForDeletionEntities(string schema, Guid id)
        {
            var list = new List<MarkForDeletionEntity>(2);
            var select = new Select(_userConnection)
                .Distinct()
                .Column("HS", "LocalId")
                .Column("HS", "RemoteId")
                .Column("HS", "LocalSchema")
                .Column("HS", "RemoteSchema")
                .Column("HS", "RemoteStorageId")
                .From("SmrSyncObject").As("SO")
                .InnerJoin("Smr1cSyncSetting").As("SS")
                .On("SO", "SettingId").IsEqual("SS", "Id")
                .InnerJoin("SmrSyncHistory").As("HS")
                .On("SS", "ConnectionId").IsEqual("HS", "RemoteStorageId")
                .Where("SO", "IsActive").IsEqual(Column.Const(true))
                .And("SO", "DirectionId").IsEqual(Column.Const(Constants.Direction.BpmToOneC))
                .And("SO", "MarkForDeletion").IsEqual(Column.Const(true))
                .And("HS", "LocalId").IsEqual(Column.Parameter(id))
                .And("HS", "LocalSchema").IsEqual(Column.Parameter(schema)) as Select;
            HintsHelper.SpecifyNoLockHints(select);

            using (var dbExecutor = _userConnection.EnsureDBConnection())
            {
                using (var reader = select.ExecuteReader(dbExecutor))
                {
                    while (reader.Read()) 
                    {        
                        list.Add(new MarkForDeletionEntity {
                            LocalId = reader.GetString(0),
                            RemoteId = reader.GetString(1),
                            LocalSchema = reader.GetString(2),
                            RemoteSchema = reader.GetString(3),
                            RemoteStorageId = reader.GetString(4)
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Builds one multi-row insert, with each Values() call starting a new row, and runs it
        /// once. The caller guarantees at least one entity. Id is not set here.
        /// </summary>
        private void SaveMarkForDeletionEntities(IList<MarkForDeletionEntity> entities)
        {
            var insert = new Insert(_userConnection)
                .Into("SmrMarkForDeletionEntity");
            foreach (var entity in entities)
            {
                insert.Values()
                    .Set("LocalId", Column.Parameter(entity.LocalId))
                    .Set("RemoteId", Column.Parameter(entity.RemoteId))
                    .Set("LocalSchema", Column.Parameter(entity.LocalSchema))
                    .Set("RemoteSchema", Column.Parameter(entity.RemoteSchema))
                    .Set("RemoteStorageId", Column.Parameter(entity.RemoteStorageId));
            }
            insert.Execute();
        }

        /// <summary>
        /// The entity must come from GetDeletedEntities, since only that reader fills Id.
        /// </summary>
        public void DeleteMarkForDeletionEntity(MarkForDeletionEntity entity)
        {
            var del = new Delete(_userConnection)
                .From("SmrMarkForDeletionEntity")
                .Where("Id").IsEqual(Column.Parameter(entity.Id));
            del.Execute();
        }

        /// <summary>
        /// Counts history rows that match all five fields of the queued link, so it returns false
        /// once the link is gone or any of its fields has changed.
        /// </summary>
        public bool IsExistEntityInSyncHistory(MarkForDeletionEntity entity)
        {
            var select = new Select(_userConnection)
                .From("SmrSyncHistory")
                .Column(Func.Count("Id"))
                .Where("LocalId").IsEqual(Column.Parameter(entity.LocalId))
                .And("RemoteId").IsEqual(Column.Parameter(entity.RemoteId))
                .And("LocalSchema").IsEqual(Column.Parameter(entity.LocalSchema))
                .And("RemoteSchema").IsEqual(Column.Parameter(entity.RemoteSchema))
                .And("RemoteStorageId").IsEqual(Column.Parameter(entity.RemoteStorageId)) as Select;
            HintsHelper.SpecifyNoLockHints(select);
            return select.ExecuteScalar<int>() > 0;
        }

        /// <summary>
        /// One history link, holding ids and schema names on both sides plus the remote storage
        /// key. Id is the queue row key.
        /// </summary>
        public class MarkForDeletionEntity 
        {
            public string LocalId { get; set; }
            public string RemoteId { get; set; }
            public string LocalSchema { get; set; }
            public string RemoteSchema { get; set; }
            public string RemoteStorageId { get; set; }
            public Guid Id { get; set; }
        }
    }
}
