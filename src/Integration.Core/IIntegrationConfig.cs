/*
 * Gathers everything one integration run needs: source and target systems and schemas, column
 * mappings, rules, key columns on each side, filters and functions. TablePartConfigs nests configs
 * of the same shape.
 */
using System.Collections.Generic;

namespace Integration.Core
{
    public interface IIntegrationConfig
    {
        ISource Source { get; }

        ITarget Target { get; }

        ISchema TargetSchema { get; }

        ISchema SourceSchema { get; }

        IList<IMapping> Mappings { get; }

        /// <summary>
        /// May be null; QueryBuilder checks for null before reading it.
        /// </summary>
        IList<IRule> Rules { get; }

        IList<IColumn> SourceKeyColumns { get; }

        IList<IColumn> TargetKeyColumns { get; }

        FilterCollection Filters { get; }

        Function Function { get; }

        Function CommitFunction { get; }

        bool UseSignal { get; }

        bool IsOnlySourceRecords { get; }

        IList<IIntegrationConfig> TablePartConfigs { get; }

        FilterCollection ParentFilters { get; }
    }
}
