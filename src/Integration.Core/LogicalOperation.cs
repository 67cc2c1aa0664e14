/*
 * Logical operators for combining conditions, with And as 0 and Or as 1.
 */
namespace Integration.Core
{
    public enum LogicalOperation
    {
        And = 0,
        Or = 1
    }
}
