/*
 * Runs a list of post-processing business processes by schema name through the platform's process
 * executor, logging the start, each process and the end. The engine is read by reflection from
 * UserConnection's ProcessEngine property. A process that throws is logged with its stack trace
 * and skipped, so the remaining processes still run.
 */
using BPMSoft.Core;
using Integration.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BpmProcessEngine = BPMSoft.Core.ProcessEngine;

namespace Integration.BpmCrm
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
            // An empty list returns before anything is logged, so runs without post-processes
            // leave no postprocessing entries.
            if (postProcesses.Count <= 0)
            {
                return;
            }

            _logger.LogInformation("Start postprocessing");
            var type = typeof(UserConnection);
            var property = type.GetProperty("ProcessEngine");
            if (property == null)
            {
                _logger.LogError("Property ProcessEngine not found in UserConnection");
                return;
            }
            
            var processEngine = (BpmProcessEngine)property.GetValue(_userConnection);
            // A null engine ends silently, whereas a missing property is logged as an error first.
            if (processEngine is null) 
            {
                return;
            }
            var processExecutor = processEngine.ProcessExecutor;

            foreach (var item in postProcesses)
            {
                _logger.LogInformation("Run process " + item.ProcessSchemaName);

                try 
                {
                    processExecutor.Execute(item.ProcessSchemaName);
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
