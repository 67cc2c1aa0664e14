/*
 * Registers or removes a Quartz job in the platform's AppScheduler that runs ValmevioSync1CProcess
 * for one sync setting. Job and trigger names are built from the setting id within one shared
 * group. Because of that, each setting has at most one job, and Schedule replaces it. The trigger
 * is either a daily cron at a fixed time or a daily time-window trigger that repeats every N hours
 * or minutes.
 */
using Quartz;
using Quartz.Impl.Triggers;
using System;
using System.Collections.Generic;
using Terrasoft.Core.Scheduler;

namespace Integration.BpmOnline
{
	public static class Scheduler
	{
		public static void RemoveSchedule(Settings.SyncSetting setting)
		{
			if (setting != null)
			{
				string jobId = $"Sync1C_{setting.Id}";
				string groupId = "Sync1C_Group";
				AppScheduler.RemoveJob(jobId, groupId);
			}
		}

		public static void Schedule(Settings.SyncSetting setting)
		{
			if (setting != null)
			{
				string jobId = $"Sync1C_{setting.Id}";
				string triggerId = $"Sync1C_{setting.Id}Trigger";
				string groupId = "Sync1C_Group";
				// Removing first also lets Schedule deactivate a setting: an inactive setting ends
				// up with no job.
				AppScheduler.RemoveJob(jobId, groupId);
				if (setting.ScheduleIsActive)
				{
					var jobParameters = new Dictionary<string, object>
					{
						{ "SyncSettingId", setting.Id }
					};
					var scheduler = AppScheduler.Instance;
					// The process runs under the setting's user and receives the setting id as
					// SyncSettingId.
					var jobDetail = AppScheduler.CreateProcessJob(
						jobId,
						groupId,
						"ValmevioSync1CProcess",
						"Default",
						setting.User.Name,
						jobParameters,
						false);
					ITrigger trigger;
					if (setting.ScheduleType == Constants.ScheduleType.Daily)
					{
						// Quartz cron fields are seconds, minutes, hours, day of month, month and
						// day of week. For example, StartDailyTime 09:30 gives "0 30 9 ? * *",
						// which fires at 09:30:00 every day.
						trigger = new CronTriggerImpl(
							triggerId,
							groupId, 
							$"0 {setting.StartDailyTime.Minutes} {setting.StartDailyTime.Hours} ? * *"
						);

					}
					else
					{
						var startTime = new TimeOfDay(
							setting.IntervalStartTime.Hours,
							setting.IntervalStartTime.Minutes,
							setting.IntervalStartTime.Seconds
						);
						var endTime = new TimeOfDay(
							setting.IntervalEndTime.Hours,
							setting.IntervalEndTime.Minutes,
							setting.IntervalEndTime.Seconds
							);
						// A positive HoursInterval takes precedence; otherwise MinuteInterval is
						// used. Either trigger starts one minute from now and repeats only between
						// the start and end times each day.
						if (setting.HoursInterval > 0)
						{
							trigger = new DailyTimeIntervalTriggerImpl(
								triggerId,
								DateTime.UtcNow.AddMinutes(1),
								null,
								startTime,
								endTime,
								IntervalUnit.Hour,
								setting.HoursInterval);
						}
						else
						{
							trigger = new DailyTimeIntervalTriggerImpl(
								triggerId,
								DateTime.UtcNow.AddMinutes(1),
								null,
								startTime,
								endTime,
								IntervalUnit.Minute,
								setting.MinuteInterval);
						}
						
					}
					scheduler.ScheduleJob(jobDetail, trigger);
				}
			}
		}
	}
}
