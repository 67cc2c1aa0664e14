/*
 * Converts sync settings to and from JSON with Json.NET. Serialize writes indented JSON as UTF-16
 * into a memory stream and rewinds it. The other two methods read a single setting or an array of
 * sync objects from a JSON string.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Integration.BpmCrm.Settings
{
	public class SyncSettingSerializer
	{
		#region Methods: Public

		public Stream Serialize(SyncSetting settings)
		{
			var stream = new MemoryStream();
			// The writer is not disposed, so the stream stays open for the caller, who owns it.
			// Encoding.Unicode also writes a UTF-16 byte order mark before the JSON.
			var streamWriter = new StreamWriter(stream, Encoding.Unicode);

			var json = JsonConvert.SerializeObject(settings, Formatting.Indented);

			streamWriter.Write(json);
			streamWriter.Flush();
			// Rewinds the stream so the caller reads from the first byte without seeking first.
			stream.Seek(0, SeekOrigin.Begin);

			return stream;
		}

		public SyncSetting Deserealize(string serializedSetting)
		{
			var setting = JsonConvert.DeserializeObject<SyncSetting>(serializedSetting);

			return setting;
		}

		public SyncObject[] DeserealizeObjects(string serializedObjects)
		{
			var objects = JsonConvert.DeserializeObject<SyncObject[]>(serializedObjects);

			return objects;
		}

		#endregion

	}
}
