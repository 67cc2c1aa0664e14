/*
 * Registers or removes the Quartz job that starts the SmrSync1CProcess business process for one
 * sync setting, keyed Sync1C_{setting id} in group Sync1C_Group. Schedule removes any existing job
 * first, so calling it after a settings change replaces the old schedule, and an inactive schedule
 * ends with no job.
 */
using System;
using System.Collections.Generic;
using BPMSoft.Core.Scheduler;
using Integration.BpmCrm.Settings;
using Quartz;
using Quartz.Impl.Triggers;

namespace Integration.BpmCrm
{
    public static class Scheduler
    {
        public static void RemoveSchedule(SyncSetting setting)
        {
            if (setting == null)
            {
                return;
            }
            var jobKeyName = $"Sync1C_{setting.Id}";
            var group = "Sync1C_Group";
            AppScheduler.RemoveJob(jobKeyName, group);
        }

        public static void Schedule(SyncSetting setting)
        {
            if (setting == null)
            {
                return;
            }
            var jobKeyName = $"Sync1C_{setting.Id}";
            var triggerName = $"{jobKeyName}Trigger";
            var group = "Sync1C_Group";
            AppScheduler.RemoveJob(jobKeyName, group);

            if (!setting.ScheduleIsActive)
            {
                return;
            }

            var parameters = new Dictionary<string, object>
            {
                {"SyncSettingId", setting.Id}
            };
            var scheduler = AppScheduler.Instance;
            // The process runs as the setting's user and receives the setting id as its
            // SyncSettingId parameter.
            var jobDetail = AppScheduler.CreateProcessJob(jobKeyName, group, "SmrSync1CProcess", "Default", setting.User.Name, parameters);

            ITrigger trigger;
            if (setting.ScheduleType == Constants.ScheduleType.Daily)
            {
                // Quartz cron fields are seconds, minutes, hours, day of month, month and day of
                // week, so a 09:30 start gives "0 30 9 ? * *", which fires daily at 09:30.
                trigger = new CronTriggerImpl(triggerName, group, $"0 {setting.StartDailyTime.Minutes} {setting.StartDailyTime.Hours} ? * *");
            }
            else
            {
                var timeOfDayStart = new TimeOfDay(setting.IntervalStartTime.Hours, setting.IntervalStartTime.Minutes, setting.IntervalStartTime.Seconds);
                var timeOfDayEnd = new TimeOfDay(setting.IntervalEndTime.Hours, setting.IntervalEndTime.Minutes, setting.IntervalEndTime.Seconds);
                // Hour steps take precedence: HoursInterval 2 in an 08:00–18:00 window fires at
                // 08:00, 10:00 and so on. At 0, MinuteInterval is used instead. The first run is
                // never earlier than one minute from now.
                if (setting.HoursInterval > 0)
                {
                    trigger = new DailyTimeIntervalTriggerImpl(triggerName, DateTime.UtcNow.AddMinutes(1), null, timeOfDayStart, timeOfDayEnd, IntervalUnit.Hour, setting.HoursInterval);
                }
                else
                {
                    trigger = new DailyTimeIntervalTriggerImpl(triggerName, DateTime.UtcNow.AddMinutes(1), null, timeOfDayStart, timeOfDayEnd, IntervalUnit.Minute, setting.MinuteInterval);
                }
            }
            scheduler.ScheduleJob(jobDetail, trigger);
        }
    }
}
