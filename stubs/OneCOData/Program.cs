// Stand-in for the 1C:Enterprise OData server: the console start.
// Usage: OneCOData <prefix> <user> <password> [metadata.xml] [data.json]
using System;
using System.IO;
using System.Threading;

namespace OneCOData
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.Error.WriteLine("Usage: OneCOData <prefix, e.g. http://127.0.0.1:8091/base/odata/standard.odata/> <user> <password> [metadata.xml] [data.json]");
				Environment.Exit(2);
			}
			var baseDirectory = AppContext.BaseDirectory;
			var metadataPath = args.Length > 3 ? args[3] : Path.Combine(baseDirectory, "metadata.xml");
			var dataPath = args.Length > 4 ? args[4] : Path.Combine(baseDirectory, "data.json");
			using (var server = new ODataServer(args[0], args[1], args[2], metadataPath, dataPath))
			{
				server.Start();
				Console.WriteLine("1C OData stand-in listening at " + args[0]);
				Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}
