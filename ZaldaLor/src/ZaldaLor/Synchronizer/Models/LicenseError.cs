/*
 * NotFound is an alias of AddOnNotFound at zero, so the default value is not NoError, which equals
 * 4.
 */
namespace ZaldaLor.Synchronizer.Models
{
    public enum LicenseError
    {
        AddOnNotFound,
        NotFound = AddOnNotFound,
        UnknownError,
        Invalid,
        AddOnTooOld,
        NoError
    }
}
