/*
 * Reports sync progress for one setting. Each Handle call writes status, progress and counters to
 * the Valmevio1cSyncSetting row, then broadcasts the same figures as JSON from sender
 * "1c_connector". After a completed run, it starts the setting's active post-processes.
 * IntegrationMetricsMessage is the shape of that broadcast.
 */
using Integration.Core;
using System;
using System.Linq;
using Terrasoft.Core;
using Terrasoft.Core.DB;
using Terrasoft.Messaging.Common;

namespace Integration.BpmOnline
{

	public class UpdateMetricsHandler : IUpdateMetricsHandler
	{
		private readonly Settings.SyncSetting _setting;
		private readonly ProcessEngine _processEngine;
		private readonly UserConnection _userConnection;
		public UpdateMetricsHandler(Settings.SyncSetting setting, ProcessEngine processEngine, 
			UserConnection userConnection)
		{
			_setting = setting;
			_processEngine = processEngine;
			_userConnection = userConnection;
		}

		public void Handle(IntegrationMetrics metrics)
		{
			var query = (Update)new Update(_userConnection, "Valmevio1cSyncSetting")
			.Where("Id").IsEqual(Column.Parameter(_setting.Id));
			// Only Running maps to the running status; every other state, including Completed, is
			// stored as not running.
			Guid status;
			if (metrics.Status == IntegrationStatus.Running)
			{
				status = Constants.SyncStatus.Running;
			}
			else
			{
				status = Constants.SyncStatus.NotRunning;
			}
			query.Set("SyncStatusId", Column.Parameter(status));
			query.Set("Progress", Column.Parameter(metrics.Progress));
			query.Set("IntegratedObjectsCount", Column.Parameter(metrics.IntegratedObjectsCount));
			query.Set("IntegratedEntitiesCount", Column.Parameter(metrics.IntegratedEntitiesCount));

			// ObjectsCount goes only into the message; the table row gets the other counters.
			query.Execute();
			var metricsMessage = new IntegrationMetricsMessage
			{
				SettingId = _setting.Id,
				SyncStatusId = status,
				ObjectsCount = metrics.ObjectsCount,
				IntegratedEntitiesCount = metrics.IntegratedEntitiesCount,
				IntegratedObjectsCount = metrics.IntegratedObjectsCount,
				Progress = metrics.Progress
			};
			NotificationChannel.PostMessage(_userConnection, "1c_connector", metricsMessage);

			// Post-processes run only when the status is Completed and Progress is exactly 100;
			// Completed at 99 runs none. They run synchronously inside this call, after the
			// broadcast.
			if (metrics.Status == IntegrationStatus.Completed && metrics.Progress == 100)
			{
				_processEngine.RunProcesses(_setting.PostProcesses.Where(p => p.IsActive).ToList());
			}
		}
	}

	/// <summary>
	/// Serialized by Newtonsoft.Json, so receivers see these property names as JSON keys.
	/// </summary>
	public class IntegrationMetricsMessage
	{
		public Guid SyncStatusId { get; set; }
		public Guid SettingId { get; set; }
		public int Progress { get; set;}

		public int IntegratedEntitiesCount { get; set; }

		public int IntegratedObjectsCount{ get; set; }

		public int ObjectsCount {get; set; }
	}
}
