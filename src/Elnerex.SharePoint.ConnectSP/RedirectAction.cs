/*
 * Enumerates three redirect outcomes, with fixed integer values 0 to 2.
 */
namespace Elnerex.SharePoint.ConnectSP
{
    public enum RedirectAction
    {
        BlockAccess = 0,
        ReOpenAsReadOnly = 1,
        Continue = 2,
    }
}
