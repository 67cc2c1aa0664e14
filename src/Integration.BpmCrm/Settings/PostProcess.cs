/*
 * Names a process schema and carries an active flag and a display name.
 */
namespace Integration.BpmCrm.Settings
{
	public class PostProcess
	{
		#region Properties: Public

		public string Name { get; set; }

		public string ProcessSchemaName { get; set; }

		public bool IsActive { get; set; }

		#endregion
	}
}
