namespace Integration.BpmOnline.Settings {

	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Whole setting as serialized by SyncSettingSerializer; StartDailyTime applies to the Daily
	/// schedule, the interval fields to Periodicaly.
	/// </summary>
	public class SyncSetting {

		#region Properties: Public

		/// <summary>
		///		Идентификатор настройки 
		/// </summary>
		public Guid Id { get; set; }

		/// <summary>
		///		Настройки подключения к 1с
		/// </summary>
		public OneCConnection OneCConnection { get; set; }

		/// <summary>
		///		Имя настройки
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		///		Настройки по синхронизируемым объектам
		/// </summary>
		public IList<SyncObject> SyncObjects { get; set; }
		/// <summary>
		///		Настройка пост процессов
		/// </summary>
		public IList<PostProcess> PostProcesses { get; set; }

		/// <summary>
		///		Признак активности расписания
		/// </summary>
		public bool ScheduleIsActive { get; set; }

		/// <summary>
		///		Тип расписания
		/// </summary>
		public Guid ScheduleType { get; set; }

		/// <summary>
		///		Количество часов между синхронизациями (при выборе периодического запуска)
		/// </summary>
		public int HoursInterval { get; set; }

		/// <summary>
		///		Количество минут между синхронизациями (при выборе периодического запуска)
		/// </summary>
		public int MinuteInterval { get; set; }

		/// <summary>
		///		Время ежедневного запуска (при выборе ежедневного запуска)
		/// </summary>
		public TimeSpan StartDailyTime { get; set; }

		/// <summary>
		///		Время начала интервала запусков (при выборе периодического запуска)
		/// </summary>
		public TimeSpan IntervalStartTime { get; set; }

		/// <summary>
		///		Время конца интервала запусков (при выборе периодического запуска)(
		/// </summary>
		public TimeSpan IntervalEndTime { get; set; }

		/// <summary>
		///		Пользователь интеграции
		/// </summary>
		public User User { get; set; }


		#endregion
	}
}
