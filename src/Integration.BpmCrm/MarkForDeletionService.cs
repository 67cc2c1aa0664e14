using System;
using System.Linq;
using BPMSoft.Core;
using BPMSoft.Core.Entities;
using Common.Logging;
using Integration.BpmCrm.Settings;
using Integration.Odata;
using static Integration.BpmCrm.MarkForDeletionStorage;

namespace Integration.BpmCrm
{
    /// <summary>
    /// Queues deleted records and later marks their linked remote entries for deletion, working
    /// through one OData connection per group.
    /// </summary>
    public class MarkForDeletionService
    {
        private readonly MarkForDeletionStorage _storage;
        private readonly OneCConnectionStorage _connectionStorage;
        private readonly ILog _logger;

        public MarkForDeletionService(UserConnection userConnection)
        {
            _storage = new MarkForDeletionStorage(userConnection);
            _connectionStorage = new OneCConnectionStorage(userConnection);
            _logger = LogManager.GetLogger("Common");
        }

        /// <summary>
        /// Errors are only logged, so a failure here never reaches the caller.
        /// </summary>
        public void AddToMarkForDeletionEntities(Entity entity)
        {
            try
            {
                _storage.AddToMarkForDeletion(entity.SchemaName, entity.PrimaryColumnValue);
            }
            catch (Exception e)
            {
                _logger.Error(e.ToString());
            }
        }

        public void MarkForDeletionDeletedEntities()
        {
            var deletedEntities = _storage.GetDeletedEntities();
            // Rows are grouped by RemoteStorageId so that each connection is loaded and its
            // HttpClient is built once per group.
            var deletedEntitiesByConnections = 
                deletedEntities.GroupBy(e => e.RemoteStorageId);
            foreach (var group in deletedEntitiesByConnections)
            {
                MarkDeleteGroup(group.Key, group.ToList());
            }
        }

        private void MarkDeleteGroup(
            string connectionId, 
            System.Collections.Generic.IList<MarkForDeletionEntity> entities
        )
        {
            // Guid.Parse throws if RemoteStorageId is not a GUID, and nothing in this method
            // catches it, so any groups after it are not processed on this run.
            var connection = _connectionStorage.Load(Guid.Parse(connectionId));
            if (connection == null)
            {
                // The queued rows of an unknown connection stay in the table and are picked up
                // again on every run.
                return;
            }
            var uri = new Uri(connection.Uri);
            var credential = new System.Net.NetworkCredential(connection.Login, connection.Password);

            var httpClient = new Integration.Odata.HttpClient(uri, credential);
            var client = new Client(httpClient);
            foreach (var entity in entities)
            {
                try
                {
                    var url = $"{entity.RemoteSchema}(guid'{entity.RemoteId}')?$format=json";
                    // The remote entry is marked only when no sync history row with the same five
                    // keys remains.
                    if (!_storage.IsExistEntityInSyncHistory(entity))
                    {
                        client.MarkForDeletionEntry(url);
                    }
                    // The queue row is removed whether or not the remote call was made. If
                    // anything above throws, the row stays and is retried on the next run.
                    _storage.DeleteMarkForDeletionEntity(entity);
                }
                catch(Exception e)
                {
                    _logger.Error(e.ToString());
                }
            }
        }
    }
}
