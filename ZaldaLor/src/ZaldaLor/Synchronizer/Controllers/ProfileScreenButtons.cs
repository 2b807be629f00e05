/*
 * Button sets for a profile screen, built from combinations of next, back, test and save, or none
 * at all.
 */
namespace ZaldaLor.Synchronizer.Controllers
{
    public enum ProfileScreenButtons
    {
        NextBack,
        NextBackTest,
        OnlyNext,
        OnlyBack,
        OnlySave,
        None
    }
}
