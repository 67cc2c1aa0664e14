/*
 * A batch of entities read for one schema.
 */
using System.Collections.Generic;

namespace Integration.Core
{
    public interface IData
    {
        ISchema Schema { get; }

        IList<IEntity> Entities { get; }
    }
}
