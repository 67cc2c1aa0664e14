/*
 * Pairs a name with a ProcessSchemaName and an IsActive flag; SyncSetting.PostProcesses holds
 * these.
 */
namespace Integration.BpmOnline.Settings {
	public class PostProcess {
		public string Name { get; set; }
		public string ProcessSchemaName { get; set; }
		public bool IsActive { get; set; }
	}
}
