/*
 * Runs a list of configs one after another, each through a new Integration, and adds their counts
 * to one shared metrics object. After each step the metrics go to an optional handler. Once all
 * configs finish, each distinct target system is committed once. By default the work runs on a
 * thread-pool task and Run returns success at once, so errors then show only in the log and the
 * NotRunning status. With isAsync false, the first error stops the remaining configs and is
 * returned in the result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Integration.Core
{
    public class IntegrationRunner
    {
        private readonly ILogger _logger;
        private readonly ISyncHistory _syncHistory;

        /// <summary>
        /// One instance is reused across runs and reset at the start of each. The handler always
        /// receives this same object.
        /// </summary>
        private readonly IntegrationMetrics _metrics = new IntegrationMetrics();
        
        /// <summary>
        /// A set, so a target shared by several configs is committed only once; duplicates are
        /// decided by the target's own equality.
        /// </summary>
        private readonly HashSet<ITarget> _targetSystems = new HashSet<ITarget>();
        
        public IUpdateMetricsHandler UpdateMetricsHandler { get; set; }

        public IntegrationRunner(
            ILogger logger, 
            ISyncHistory syncHistory)
        {
            _logger = logger;
            _syncHistory = syncHistory;
        }

        public RunResult Run(IList<IntegrationConfig> integrationConfigs, bool isAsync = true)
        {
            ValidateConfigs(integrationConfigs);
            
            var startedTime = DateTime.Now;
            Exception runError = null;
            try
            {
                // An empty list returns OK without resetting the metrics or calling the handler.
                if (integrationConfigs.Count > 0)
                {
                    _metrics.ObjectsCount = integrationConfigs.Count;
                    _metrics.Status = IntegrationStatus.Running;
                    _metrics.CounterInfo = new List<IntegrationCounter>();
                    _metrics.IntegratedEntitiesCount = 0;
                    _metrics.IntegratedObjectsCount = 0;
                    _metrics.SystemsCommitFinished = false;
                    _targetSystems.Clear();
                    
                    _logger.LogInformation($"Launch integration. Count of objects: {integrationConfigs.Count}");

                    UpdateMetrics();
                    
                    RunAction(() =>
                    {
                        try
                        {
                            foreach (IntegrationConfig config in integrationConfigs)
                            {
                                _targetSystems.Add(config.Target);
                            
                                var integration = new Integration(_syncHistory, _logger);
                                // The per-object count is the increase in the running total across
                                // this config's run.
                                var integratedEntitiesCount = _metrics.IntegratedEntitiesCount;
                                _metrics.IntegratedEntitiesCount += integration.Run(config);

                                _metrics.CounterInfo.Add(new IntegrationCounter
                                {
                                    ObjectName = config.TargetSchema.DisplayName,
                                    CountOfEntities = _metrics.IntegratedEntitiesCount - integratedEntitiesCount
                                });

                                _metrics.IntegratedObjectsCount++;
                                
                                UpdateMetrics();
                            }

                            // Commit runs only after every config has succeeded. An exception in
                            // any config skips it and leaves SystemsCommitFinished false.
                            CommitTargetSystems(_targetSystems);
                            _metrics.SystemsCommitFinished = true;
                            
                            foreach (var counterInfo in _metrics.CounterInfo)
                            {
                                _logger.LogInformation(
                                    $"Count of {counterInfo.ObjectName} integrated entities - {counterInfo.CountOfEntities}");
                            }
                            
                            _logger.LogInformation(
                                $"Integration completed. Total time: {(DateTime.Now - startedTime).TotalSeconds} sec.");
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e.Message + " \nStackTrace" + e.StackTrace);
                            runError = e;
                        }

                        // Reached after success or a caught error, so the status never stays
                        // Running once the action ends.
                        _metrics.Status = IntegrationStatus.NotRunning;
                        UpdateMetrics();
                        
                    }, isAsync);
                }

                // In async mode the action may still be running here, so runError is not checked
                // and OK is returned.
                if (runError != null && !isAsync)
                {
                    return new RunResult {IsSuccess = false, Message = runError.Message, StackTrace = runError.StackTrace};
                }
                return new RunResult {IsSuccess = true, Message = "OK"};

            }
            catch (Exception e)
            {
                _logger.LogError(e.Message + " \nStackTrace" + e.StackTrace);
                return new RunResult {IsSuccess = false, Message = e.Message, StackTrace = e.StackTrace};
            }
        }

        private void RunAction(Action a, bool isAsync)
        {
            if (isAsync)
            {
                // The task is neither awaited nor kept; the action catches its own exceptions.
                Task.Run(a);
            }
            else
            {
                a.Invoke();
            }
        }

        private void ValidateConfigs(IList<IntegrationConfig> integrationConfigs)
        {
        }

        private void CommitTargetSystems(ICollection<ITarget> targetList)
        {
            _logger.LogInformation("Start after integration processing");
            foreach (var target in targetList)
            {
                _logger.LogInformation($"Run actions for {target.DisplayName} system");
                // A failed commit stops the remaining commits and is handled by the action's
                // catch.
                target.Commit();
            }
        }
        
        private void UpdateMetrics()
        { 
            if (UpdateMetricsHandler != null)
            {
                try
                {
                    // A failing handler is logged and never stops the integration.
                    UpdateMetricsHandler.Handle(_metrics);
                }
                catch (Exception e)
                {
                    _logger.LogError(e.Message + " \nStackTrace" + e.StackTrace);
                }
            }
        }
    }

    public class IntegrationMetrics
    {
        public IntegrationStatus Status { get; set; }
        
        /// <summary>
        /// Starts at 10, adds up to 85 for finished objects, and adds 5 after commit. For example,
        /// 2 of 4 objects gives 10 + 42 + 0 = 52, and a committed run gives 100.
        /// </summary>
        public int Progress => 10 + (int) ((double) IntegratedObjectsCount / ObjectsCount * 85) + (SystemsCommitFinished ? 5 : 0);
        public int IntegratedEntitiesCount { get; set; }
        public int IntegratedObjectsCount { get; set; }
        public int ObjectsCount { get; set; }
        
        public List<IntegrationCounter> CounterInfo { get; set; }
        
        public bool SystemsCommitFinished { get; set; }
    }

    public class RunResult
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
    }

    public class IntegrationCounter
    {
        public string ObjectName { get; set; }
        public int CountOfEntities { get; set; }
    }
}
