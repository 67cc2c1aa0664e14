/*
 * Carries one snapshot of a sync run's status, progress and counts for a setting, serialized to
 * JSON and broadcast by UpdateMetricsHandler.
 */
using System;

namespace Integration.BpmCrm
{
    public class IntegrationMetricsMessage
    {
        public Guid SyncStatusId { get; set; }

        public Guid SettingId { get; set; }

        public int Progress { get; set; }

        public int IntegratedEntitiesCount { get; set;}

        public int IntegratedObjectsCount { get; set; }

        public int ObjectsCount { get; set; }
    }
}
