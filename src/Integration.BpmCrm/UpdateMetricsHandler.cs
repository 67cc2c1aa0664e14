/*
 * Handles each metrics update of a sync run for one setting. It writes status, progress and
 * integrated counts to the setting's Smr1cSyncSetting row, then broadcasts the same figures as an
 * IntegrationMetricsMessage. Once a run reports NotRunning at progress 100, it starts the
 * setting's active post-processes.
 */
using System;
using System.Linq;
using BPMSoft.Core;
using BPMSoft.Core.DB;
using Integration.BpmCrm.Settings;
using Integration.Core;

namespace Integration.BpmCrm
{
    public class UpdateMetricsHandler : IUpdateMetricsHandler
    {
        private readonly SyncSetting _setting;
        private readonly ProcessEngine _processEngine;
        private readonly UserConnection _userConnection;

        public UpdateMetricsHandler(SyncSetting setting, ProcessEngine processEngine, UserConnection userConnection)
        {
            _setting = setting;
            _processEngine = processEngine;
            _userConnection = userConnection;
        }

        public void Handle(IntegrationMetrics metrics)
        {
            Guid syncStatusId;
            var updateQuery = (Update)new Update(_userConnection, "Smr1cSyncSetting")
                .Where("Id").IsEqual(Column.Parameter(_setting.Id));
            // Every status other than Running is stored as NotRunning.
            if (metrics.Status == IntegrationStatus.Running)
            {
                syncStatusId = Constants.SyncStatus.Running;
            } else {
                syncStatusId = Constants.SyncStatus.NotRunning;
            }
            updateQuery.Set("SyncStatusId", Column.Parameter(syncStatusId));
            updateQuery.Set("Progress", Column.Parameter(metrics.Progress));
            updateQuery.Set("IntegratedObjectsCount", Column.Parameter(metrics.IntegratedObjectsCount));
            updateQuery.Set("IntegratedEntitiesCount", Column.Parameter(metrics.IntegratedEntitiesCount));
            updateQuery.Execute();

            // ObjectsCount goes only into the message; the table update does not store it.
            var message = new IntegrationMetricsMessage 
            {
                SettingId = _setting.Id,
                SyncStatusId = syncStatusId,
                ObjectsCount = metrics.ObjectsCount,
                IntegratedEntitiesCount = metrics.IntegratedEntitiesCount,
                IntegratedObjectsCount = metrics.IntegratedObjectsCount,
                Progress = metrics.Progress
            };
            NotificationChannel.PostMessage(_userConnection, "1c_connector", message);

            // A stopped run with progress below 100 starts no post-processes. An empty active list
            // makes RunProcesses return at once.
            if (metrics.Status == IntegrationStatus.NotRunning && metrics.Progress == 100)
            {
                _processEngine.RunProcesses(
                    _setting.PostProcesses.Where(p => p.IsActive).ToList()
                );
            }
        }
    }
}
