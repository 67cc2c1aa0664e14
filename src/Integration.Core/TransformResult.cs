/*
 * Holds transform output; each instance starts with its own empty lists and dictionary, which
 * callers fill but cannot replace.
 */
using System.Collections.Generic;

namespace Integration.Core
{
    public class TransformResult : ITransformResult
    {
        public ISchema Schema { get; set; }
        public IList<IEntity> ForUpdate { get; } = new List<IEntity>();
        public IList<IEntity> ForInsert { get; } = new List<IEntity>();

        /// <summary>
        /// Keyed by the entity object, so lookups depend on how IEntity implements equality.
        /// </summary>
        public IDictionary<IEntity, string> SourceIds { get; } = new Dictionary<IEntity, string>();
    }
}
