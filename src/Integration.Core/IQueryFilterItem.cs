/*
 * Common type for filter entries; IsGroup separates single filters from groups, and QueryFilter
 * answers false.
 */
namespace Integration.Core
{
    public interface IQueryFilterItem
    {
        bool IsGroup { get; }
    }
}
