/*
 * Pairs a fixed schema with a settable entity list that starts out null.
 */
using System.Collections.Generic;

namespace Integration.Core
{
    public class Data : IData
    {
        public Data(ISchema schema)
        {
            Schema = schema;
        }

        public ISchema Schema { get; }
        public IList<IEntity> Entities { get; set; }
    }
}
