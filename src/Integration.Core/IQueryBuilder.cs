/*
 * Builds read queries from integration configs; the list overload merges several configs into one
 * target query.
 */
using System.Collections.Generic;

namespace Integration.Core
{
    public interface IQueryBuilder
    {
        IQuery BuildSourceQuery(IIntegrationConfig config);

        IQuery BuildTargetQuery(IIntegrationConfig config);

        IQuery BuildTargetQuery(IList<IIntegrationConfig> configs);
    }
}
