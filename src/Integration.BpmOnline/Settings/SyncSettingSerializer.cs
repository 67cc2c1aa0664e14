/*
 * Converts a SyncSetting to indented JSON in a memory stream, and parses a SyncSetting or a
 * SyncObject array back from JSON text.
 */
namespace Integration.BpmOnline.Settings {
	using System.IO;
	using Newtonsoft.Json;
	using System.Text;

	public class SyncSettingSerializer {
		#region Methods : Public

		public Stream Serialize(SyncSetting settings) {
			var stream = new MemoryStream();
			// The writer is flushed but not disposed, because disposing it would close the stream.
			// The stream is then rewound so the caller reads from the start and owns its disposal.
			var writer = new StreamWriter(stream, Encoding.Unicode);
			var serializedSettings = JsonConvert.SerializeObject(settings, Formatting.Indented);
			writer.Write(serializedSettings);
			writer.Flush();
			stream.Seek(0, SeekOrigin.Begin);
			return stream;
		}

		public SyncSetting Deserealize(string serializedSetting) {
			return JsonConvert.DeserializeObject<SyncSetting>(serializedSetting);
		}

		public SyncObject[] DeserealizeObjects(string serializedObjects) {
			return JsonConvert.DeserializeObject<SyncObject[]>(serializedObjects);
		}

		#endregion



	}
}
