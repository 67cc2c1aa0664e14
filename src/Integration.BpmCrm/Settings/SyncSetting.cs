/*
 * Holds one sync setting: its 1C connection, the sync objects and post-processes to run, the
 * schedule fields, and a user reference with an Id and a name. The schedule is either daily at
 * StartDailyTime or periodic, every HoursInterval and MinuteInterval between IntervalStartTime and
 * IntervalEndTime, as chosen by ScheduleType.
 */
using System;
using System.Collections.Generic;
using Integration.BpmCrm.Settings.Filters;
using Newtonsoft.Json;

namespace Integration.BpmCrm.Settings
{
	public class SyncSetting
	{
		#region Properties: Public

		public Guid Id { get; set; }

		public OneCConnection OneCConnection { get; set; }

		public string Name { get; set; }

		public IList<SyncObject> SyncObjects { get; set; }

		public IList<PostProcess> PostProcesses { get; set; }

		public bool ScheduleIsActive { get; set; }

		/// <summary>
		/// Compared with Constants.ScheduleType values.
		/// </summary>
		public Guid ScheduleType { get; set; }

		public int HoursInterval { get; set; }

		public int MinuteInterval { get; set; }

		public TimeSpan StartDailyTime { get; set; }

		public TimeSpan IntervalStartTime { get; set; }

		public TimeSpan IntervalEndTime { get; set; }

		public User User { get; set; }
		#endregion
	}

	public class User
	{
		#region Properties: Public

		public Guid Id { get; set; }

		public string Name { get; set; }

		#endregion
	}
}
