/*
 * AnyFilters is an alias of AtLeastOneFilter and both equal zero, while AllFilters equals one.
 */
namespace ZaldaLor.Synchronizer.Domain.Entity
{
    public enum FilterMatching
    {
        AtLeastOneFilter,
        AllFilters,
        AnyFilters = AtLeastOneFilter
    }
}
