/*
 * A settable implementation of IIntegrationConfig. Integration reads the source and target with
 * their schemas, the key columns and the deduplication mappings from it, as well as the signal
 * flag, commit function, delete mode and nested table-part configs. List properties stay null
 * until assigned; Integration null-checks TablePartConfigs but reads Mappings directly.
 */
using System.Collections.Generic;

namespace Integration.Core
{
    public class IntegrationConfig : IIntegrationConfig
    {
        public ISource Source { get; set; }
        public ISchema SourceSchema { get; set; }
        public ITarget Target { get; set; }
        public ISchema TargetSchema { get; set; }
        public IList<IMapping> Mappings { get; set; }
        public IList<IRule> Rules { get; set; }
        public IList<IColumn> SourceKeyColumns { get; set; }
        public IList<IColumn> TargetKeyColumns { get; set; }
        public FilterCollection Filters { get; set; }
        public Function Function { get; set; }
        public Function CommitFunction { get; set; }
        public bool UseSignal { get; set; }
        public bool IsOnlySourceRecords { get; set; }
        public bool UseBySection { get; set; }
        public int Priority { get; set; }
        public IList<IIntegrationConfig> TablePartConfigs { get; set; }
        public FilterCollection ParentFilters { get; set; }
    }
}
