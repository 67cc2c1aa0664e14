/*
 * Treats two entities as equal when their GetId strings over the given key columns match. Hashing
 * uses the same string, so it agrees with equality.
 */
using System.Collections.Generic;

namespace Integration.Core
{
    public class EntityComparer : IEqualityComparer<IEntity>
    {
        private readonly IList<IColumn> _columns;

        public EntityComparer(IList<IColumn> columns)
        {
            _columns = columns;
        }

        public bool Equals(IEntity x, IEntity y)
        {
            // GetId throws if either entity lacks one of the key columns.
            var xValue = x.GetId(_columns);
            var yValue = y.GetId(_columns);

            return xValue.Equals(yValue);
        }

        public int GetHashCode(IEntity obj)
        {
            var keyId = obj.GetId(_columns);
            return keyId.GetHashCode();
        }
    }
}
