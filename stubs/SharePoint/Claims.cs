// Stand-in for SharePoint 2010's object model (not the real product): claims encoding used by the Central Administration page.
using System;

namespace Microsoft.SharePoint.Administration.Claims
{
    public enum SPOriginalIssuerType { Unknown = 0, SecurityTokenService = 1, Windows = 2, Forms = 3, TrustedProvider = 4, ClaimProvider = 5 }

    public static partial class SPOriginalIssuers
    {
        public static string Format(SPOriginalIssuerType issuerType) { return Format(issuerType, null); }
        public static string Format(SPOriginalIssuerType issuerType, string issuerIdentifier)
        {
            return issuerType == SPOriginalIssuerType.Windows ? "Windows" : issuerType + (string.IsNullOrEmpty(issuerIdentifier) ? "" : ":" + issuerIdentifier);
        }
    }

    public static partial class SPClaimTypes
    {
        public const string UserLogonName = "http://schemas.microsoft.com/sharepoint/2009/08/claims/userlogonname";
        public const string UserIdentifier = "http://schemas.microsoft.com/sharepoint/2009/08/claims/userid";
    }

    public partial class SPClaim
    {
        public SPClaim(string claimType, string value, string valueType, string originalIssuer)
        {
            ClaimType = claimType; Value = value; ValueType = valueType; OriginalIssuer = originalIssuer;
        }
        public string ClaimType { get; private set; }
        public string Value { get; private set; }
        public string ValueType { get; private set; }
        public string OriginalIssuer { get; private set; }
    }

    public sealed partial class SPClaimProviderManager
    {
        private static readonly SPClaimProviderManager local = new SPClaimProviderManager();
        private SPClaimProviderManager() { }
        public static SPClaimProviderManager Local { get { return local; } }

        /// <summary>Windows logon-name claims encode as "i:0#.w|domain\user".</summary>
        public string EncodeClaim(SPClaim claim)
        {
            if (claim == null) throw new ArgumentNullException("claim");
            // Every claim gets the Windows logon-name prefix here, whatever its type, value type
            // or issuer; SharePoint encodes each claim from those, so a forms claim comes out
            // differently there.
            return "i:0#.w|" + claim.Value;
        }
    }
}
