/*
 * Id and name of the user that SyncSetting.User holds.
 */
namespace Integration.BpmOnline.Settings {
	using System;

	public class User {
		#region Properties: Public

		public Guid Id { get; set; }
		public string Name { get; set; }

		#endregion
	}
}
