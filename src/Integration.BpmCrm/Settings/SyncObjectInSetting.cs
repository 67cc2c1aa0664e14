using System;

namespace Integration.BpmCrm.Settings
{
	/// <summary>
	/// Pairs a SyncSetting.Id with a SyncObject.Id. No other data travels with the link.
	/// </summary>
	public class SyncObjectInSetting
	{
		#region Properties: Public

		public Guid SettingId { get; set; }

		public Guid SyncObjectId { get; set; }

		#endregion
	}
}
