/*
 * Licence states; ApplyLicense throws Expired or ExpiredAdminUser as an SPException error code.
 */
namespace Elnerex.SharePoint.ConnectSP
{
    public enum LicenseError
    {
        None = 0,
        OverLimit = 1,
        Last30Days = 2,
        OnBufferTime = 3,
        Expired = 4,
        ExpiredAdminUser = 5
    }
}
