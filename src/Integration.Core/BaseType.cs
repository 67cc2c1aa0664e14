/*
 * Value kinds that a column or mapping can declare, numbered from 1.
 */
namespace Integration.Core
{
    public enum BaseType
    {
        String = 1,
        Integer = 2,
        Double = 3,
        Guid = 4,
        Boolean = 5,
        DateTime = 6,
        Array = 7,
        Undefined = 8,
        Multitype = 9,
        Enum = 10
    }
}
