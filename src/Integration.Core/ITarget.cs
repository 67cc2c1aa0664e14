/*
 * A system that is written to: entities are inserted, updated, deleted or passed to a function,
 * matched by key columns; Commit is a separate call, and the target can also be read by query.
 */
using System.Collections.Generic;

namespace Integration.Core
{
    public interface ITarget : ISystem
    {
        string Insert(IEntity entity, IList<IColumn> keyColumns, bool useSignal = false);

        void Update(IEntity entity, IList<IColumn> keyColumns, bool useSignal = false);

        void CallFunction(IEntity entity, IList<IColumn> keyColumns, Function function);

        void Commit();

        IData Extract(IQuery query);

        /// <summary>
        /// Unlike Insert and Update, useSignal has no default value here.
        /// </summary>
        void Delete(IEntity entity, IList<IColumn> keyColumns, bool useSignal);
    }
}
