/*
 * Conditions in If and statements in Then; QueryBuilder reads If columns from the source and Then
 * columns from the target.
 */
using System.Collections.Generic;

namespace Integration.Core
{
    public interface IRule
    {
        IList<ICondition> If { get; }

        IList<IStatement> Then { get; }
    }
}
