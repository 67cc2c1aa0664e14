/*
 * Builds read queries for an integration run from its config. The source query gathers every
 * source column that mappings, keys and rule conditions need, and it carries the config's filters
 * and function. Target queries gather target columns from mappings, keys and rule statements, with
 * no filters. Columns go into the query's set, so duplicates collapse.
 */
using System.Collections.Generic;
using System.Linq;

namespace Integration.Core
{
    public class QueryBuilder : IQueryBuilder
    {
        public IQuery BuildSourceQuery(IIntegrationConfig config)
        {
            // Constant mappings have no source column to read, so only ColumnToColumn mappings
            // contribute here.
            var columns = config.Mappings.Where(m => m.Type == MappingType.ColumnToColumn).Select(m => m.SourceColumn)
                .ToList();
            columns.AddRange(config.SourceKeyColumns);
            // Each Multitype column brings a companion column, so Owner adds Owner_Type; ToList
            // takes a snapshot first, because adding to columns while enumerating it would throw.
            columns.AddRange(columns.Where(m => m.Type == BaseType.Multitype)
                .Select(m => config.SourceSchema.GetColumn(m.Name + "_Type")).ToList());

            if (config.Rules != null)
            {
                columns.AddRange(config.Rules.SelectMany(r => r.If.Select(c => c.Column)));
            }

            var query = new Query(config.SourceSchema);
            query.Columns.UnionWith(columns);
            query.Filters = config.Filters;
            query.ParentFilters = config.ParentFilters;
            query.Function = config.Function;
            return query;
        }

        public IQuery BuildTargetQuery(IIntegrationConfig config)
        {
            // All mappings count here, constant ones included, since each of them writes a target
            // column.
            var columns = config.Mappings.Select(m => m.TargetColumn).ToList();
            columns.AddRange(config.TargetKeyColumns);

            if (config.Rules != null)
            {
                columns.AddRange(config.Rules.SelectMany(r => r.Then.Select(c => c.Column)));
            }

            var query = new Query(config.TargetSchema);
            query.Columns.UnionWith(columns);
            return query;
        }

        public IQuery BuildTargetQuery(IList<IIntegrationConfig> configs)
        {
            var columns = configs.SelectMany(m => m.Mappings.Select(t => t.TargetColumn)).ToList();
            columns.AddRange(configs.SelectMany(m => m.TargetKeyColumns).ToList());

            foreach (var config in configs)
            {
                if (config.Rules != null)
                {
                    columns.AddRange(config.Rules.SelectMany(r => r.Then.Select(c => c.Column)));
                }
            }

            // Only the first config's target schema is used, and an empty list fails at this
            // index.
            var query = new Query(configs[0].TargetSchema);
            query.Columns.UnionWith(columns);
            return query;
        }
    }
}
