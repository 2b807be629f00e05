/*
 * Filter comparison operators, where None is zero and therefore the default value.
 */
namespace ZaldaLor.Synchronizer.Domain.Entity
{
    public enum FilterOperator
    {
        None,
        Equals,
        NotEquals,
        StartsWith,
        DoesntStartWith,
        Contains,
        DoesntContain
    }
}
