/*
 * Comparison operators for conditions and filters, numbered from 0, covering null checks, ordering
 * and containment.
 */
namespace Integration.Core
{
    public enum ComparisonType
    {
        IsNull = 0,
        IsNotNull = 1,
        Equal = 2,
        NotEqual = 3,
        Less = 4,
        LessOrEqual = 5,
        Greater = 6,
        GreaterOrEqual = 7,
        Contain = 8,
        NotContain = 9,
    }
}
