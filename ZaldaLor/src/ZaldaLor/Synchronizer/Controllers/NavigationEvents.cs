/*
 * Navigation events: clicks on the next, save, back and test buttons, and view activation.
 */
namespace ZaldaLor.Synchronizer.Controllers
{
    public enum NavigationEvents
    {
        NextButtonClicked,
        SaveButtonClicked,
        BackButtonClicked,
        TestButtonClicked,
        ActivateView
    }
}
