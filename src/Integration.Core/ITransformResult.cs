/*
 * Holds a schema, the entities to update and to insert, and a source id for each entity.
 */
using System.Collections.Generic;

namespace Integration.Core
{
    public interface ITransformResult
    {
        ISchema Schema { get; set; }
        IList<IEntity> ForUpdate { get; }
        IList<IEntity> ForInsert { get; }

        IDictionary<IEntity, string> SourceIds { get; }
    }
}
