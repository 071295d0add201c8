// Replacement for the maker's library (Util.Cyan): the kinds of the maker's applications a message can be
// addressed to, and why the support wizard of the main product is opened.
namespace Util.Cyan
{
    public enum ProductType
    {
        MainProduct,
        GroupSyncHost,
    }

    public enum SupportWizardLaunchReason
    {
        Help,
    }
}
