/*
 * Runs a list of post-processing business processes by schema name through the platform's process
 * executor. It logs the start, each process and the end.
 */
using Integration.Core;
using System;
using System.Collections.Generic;
using Terrasoft.Core;
using Terrasoft.Core.Process;
using Terrasoft.Core.Scheduler;

namespace Integration.BpmOnline
{
	public class ProcessEngine
	{
		private readonly UserConnection _userConnection;
		private readonly ILogger _logger;

		public ProcessEngine(UserConnection userConnection, ILogger logger)
		{
			_userConnection = userConnection;
			_logger = logger;
		}

		public void RunProcesses(IList<Settings.PostProcess> postProcesses)
		{
			if (postProcesses.Count > 0)
			{
				_logger.LogInformation("Start postprocessing");
				// The engine is read from UserConnection by reflection. If the property is absent,
				// the run stops after logging an error.
				var prop = typeof(UserConnection).GetProperty("ProcessEngine");
				if (prop == null)
				{
					_logger.LogError("Property ProcessEngine not found in UserConnection");
					return;
				}
				var processEngine = (Terrasoft.Core.ProcessEngine)prop.GetValue(_userConnection);
				// A null engine ends the run without any further log entry, not even the
				// completion line.
				if (processEngine != null)
				{
					var executor = processEngine.ProcessExecutor;
					foreach (var postProcess in postProcesses)
					{
						_logger.LogInformation("Run process " + postProcess.ProcessSchemaName);
						// Each process runs in its own try block. A failing process is logged with
						// its stack trace, and the rest still run.
						try
						{
							// The process is started with no parameters.
							executor.Execute(postProcess.ProcessSchemaName, (IReadOnlyDictionary<string, string>)null);
						} 
						catch (Exception e)
						{
							_logger.LogError(e.Message + " \nStackTrace" + e.StackTrace);
							
						}
					}
					_logger.LogInformation("Postprocessing completed");

				}
			}
		}
	}
}
