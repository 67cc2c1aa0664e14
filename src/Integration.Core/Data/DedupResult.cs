/*
 * Holds entities split into insert and update lists, both initially null.
 */
using System.Collections.Generic;

namespace Integration.Core
{
    public class DedupResult
    {
        public IList<IEntity> ForInsert { get; set; }

        public IList<IEntity> ForUpdate { get; set; }
    }
}
