/*
 * Holds the address and credentials used to reach a 1C web service.
 */
using System;

namespace Integration.BpmCrm.Settings
{
	public class OneCConnection
	{
		#region Properties: Public

		public Guid Id { get; set; }

		public string Uri { get; set; }

		public string Login { get; set; }

		public string Password { get; set; }

		#endregion
	}
}
