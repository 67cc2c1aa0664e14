/*
 * Holds a rule's condition and statement lists, both null until set.
 */
using System.Collections.Generic;

namespace Integration.Core
{
    public class Rule : IRule
    {
        public IList<ICondition> If { get; set; }
        public IList<IStatement> Then { get; set; }
    }
}
