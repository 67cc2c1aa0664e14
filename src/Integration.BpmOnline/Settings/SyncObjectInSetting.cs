/*
 * Links one setting Id to one sync object Id.
 */
namespace Integration.BpmOnline.Settings {
	using System;

	public class SyncObjectInSetting {
		public Guid SettingId { get; set; }
		public Guid SyncObjectId { get; set; }
	}
}
