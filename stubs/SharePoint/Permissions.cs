// Stand-in for SharePoint 2010's object model (not the real product): users, groups, role definitions, permission checks and elevation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPPrincipalType
    {
        None = 0,
        User = 1,
        DistributionList = 2,
        SecurityGroup = 4,
        SharePointGroup = 8,
        All = 15,
    }

    /// <summary>An object with role assignments (web, list, item). Lists and items inherit those of their parent unless the seed gives them their own.</summary>
    public abstract partial class SPSecurableObject
    {
        internal abstract SiteData SecuritySite { get; }
        internal abstract string SecurityLogin { get; }
        internal abstract List<RoleData> SecurityRoles { get; }
        internal abstract bool UniqueRoles { get; }

        public virtual bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            return Model.Has(EffectiveBasePermissions, permissionMask);
        }

        public virtual bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissionMask)
        {
            if (user == null) throw new ArgumentNullException("user");
            return Model.Has(Model.Mask(SecuritySite, user.CtxLogin, SecurityRoles), permissionMask);
        }

        public virtual void CheckPermissions(SPBasePermissions permissionMask)
        {
            if (!DoesUserHavePermissions(permissionMask))
                throw new UnauthorizedAccessException("Access denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))");
        }

        public SPBasePermissions EffectiveBasePermissions { get { return Model.Mask(SecuritySite, SecurityLogin, SecurityRoles); } }

        public bool HasUniqueRoleAssignments { get { return UniqueRoles; } }

        public SPRoleDefinitionBindingCollection AllRolesForCurrentUser
        {
            get { return new SPRoleDefinitionBindingCollection(Model.RoleNames(SecuritySite, SecurityLogin, SecurityRoles)); }
        }
    }

    /// <summary>A permission level, with SharePoint 2010's default definitions.</summary>
    public partial class SPRoleDefinition
    {
        private const SPBasePermissions LimitedMask = SPBasePermissions.ViewFormPages | SPBasePermissions.Open | SPBasePermissions.BrowseUserInfo
            | SPBasePermissions.UseClientIntegration | SPBasePermissions.UseRemoteAPIs;
        private const SPBasePermissions ReadMask = SPBasePermissions.ViewListItems | SPBasePermissions.OpenItems | SPBasePermissions.ViewVersions
            | SPBasePermissions.ViewFormPages | SPBasePermissions.Open | SPBasePermissions.ViewPages | SPBasePermissions.CreateSSCSite
            | SPBasePermissions.BrowseUserInfo | SPBasePermissions.UseClientIntegration | SPBasePermissions.UseRemoteAPIs | SPBasePermissions.CreateAlerts;
        private const SPBasePermissions ContributeMask = ReadMask | SPBasePermissions.AddListItems | SPBasePermissions.EditListItems
            | SPBasePermissions.DeleteListItems | SPBasePermissions.DeleteVersions | SPBasePermissions.ManagePersonalViews
            | SPBasePermissions.BrowseDirectories | SPBasePermissions.AddDelPrivateWebParts | SPBasePermissions.UpdatePersonalWebParts
            | SPBasePermissions.EditMyUserInfo;
        private const SPBasePermissions DesignMask = ContributeMask | SPBasePermissions.ApproveItems | SPBasePermissions.CancelCheckout
            | SPBasePermissions.ManageLists | SPBasePermissions.AddAndCustomizePages | SPBasePermissions.ApplyThemeAndBorder
            | SPBasePermissions.ApplyStyleSheets;

        internal static readonly SPRoleDefinition[] Defaults =
        {
            new SPRoleDefinition(1073741829, "Full Control", "Has full control.", 1, SPRoleType.Administrator, SPBasePermissions.FullMask),
            new SPRoleDefinition(1073741828, "Design", "Can view, add, update, delete, approve, and customize.", 32, SPRoleType.WebDesigner, DesignMask),
            new SPRoleDefinition(1073741827, "Contribute", "Can view, add, update, and delete list items and documents.", 64, SPRoleType.Contributor, ContributeMask),
            new SPRoleDefinition(1073741826, "Read", "Can view pages and list items and download documents.", 128, SPRoleType.Reader, ReadMask),
            new SPRoleDefinition(1073741825, "Limited Access", "Can view specific lists, document libraries, list items, folders, or documents when given permissions.", 160, SPRoleType.Guest, LimitedMask),
        };

        /// <summary>
        /// Only the five fixed definitions above exist in this stub, unlike SharePoint, whose
        /// public constructor lets code create new permission levels and add them to a web's role
        /// definitions.
        /// </summary>
        private SPRoleDefinition(int id, string name, string description, int order, SPRoleType type, SPBasePermissions mask)
        {
            Id = id; Name = name; Description = description; Order = order; Type = type; BasePermissions = mask;
        }

        internal static SPRoleDefinition Find(string name)
        {
            return Defaults.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(d.Type.ToString(), name, StringComparison.OrdinalIgnoreCase));
        }

        public int Id { get; private set; }
        /// <summary>
        /// Name, Description, Order and BasePermissions have private setters in this stub, unlike
        /// SharePoint, where they can be set on a role definition and saved with Update.
        /// </summary>
        public string Name { get; private set; }
        public string Description { get; private set; }
        public int Order { get; private set; }
        public bool Hidden { get { return Type == SPRoleType.Guest; } }
        public SPRoleType Type { get; private set; }
        public SPBasePermissions BasePermissions { get; private set; }

        public string Xml
        {
            get
            {
                return "<RoleDefinition ID=\"" + Id + "\" Name=\"" + SecurityElement.Escape(Name) + "\" Description=\"" + SecurityElement.Escape(Description)
                    + "\" Order=\"" + Order + "\" Hidden=\"" + (Hidden ? "True" : "False") + "\" Type=\"" + Type
                    + "\" BasePermissions=\"" + BasePermissions + "\" />";
            }
        }
    }

    public partial class SPRoleDefinitionBindingCollection : IEnumerable<SPRoleDefinition>
    {
        private readonly List<SPRoleDefinition> items;
        internal SPRoleDefinitionBindingCollection(IEnumerable<string> roleNames)
        {
            items = roleNames.Select(SPRoleDefinition.Find).Where(r => r != null).Distinct().OrderBy(r => r.Order).ToList();
        }
        public int Count { get { return items.Count; } }
        public SPRoleDefinition this[int index] { get { return items[index]; } }
        public bool Contains(SPRoleDefinition roleDefinition) { return items.Contains(roleDefinition); }
        public string Xml
        {
            get
            {
                var sb = new StringBuilder("<RoleDefinitions>");
                foreach (var r in items) sb.Append(r.Xml);
                return sb.Append("</RoleDefinitions>").ToString();
            }
        }
        public IEnumerator<SPRoleDefinition> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public abstract partial class SPPrincipal
    {
        internal readonly PrincipalData p;
        internal readonly SiteData site;
        internal SPPrincipal(PrincipalData p, SiteData site) { this.p = p; this.site = site; }

        public int ID { get { return p.Id; } }
        public string Name { get { return p.Name; } set { p.Name = value; } }
        public string LoginName { get { return p.Login; } }
        public override string ToString() { return p.Login; }
    }

    public partial class SPUser : SPPrincipal
    {
        internal static readonly PrincipalData SystemData = new PrincipalData
        {
            Id = Model.SystemAccountId, Login = Model.SystemLogin, Name = "System Account", Email = "", Type = SPPrincipalType.User
        };

        internal SPUser(PrincipalData p, SiteData site) : base(p, site) { }

        /// <summary>The login used for permission checks (null = system account).</summary>
        internal string CtxLogin { get { return p == SystemData ? null : p.Login; } }

        /// <summary>
        /// Email is read-only in this stub, unlike SharePoint, where it can be set on a user and
        /// saved with Update.
        /// </summary>
        public string Email { get { return p.Email; } }
        public bool IsDomainGroup { get { return p.Type == SPPrincipalType.SecurityGroup; } }
        public bool IsSiteAdmin { get { return p == SystemData || (site != null && site.Admins.Contains(p.Login)); } }
        public SPUserToken UserToken { get { return new SPUserToken(CtxLogin); } }
        public SPGroupCollection Groups { get { return new SPGroupCollection(site, g => SPFarm.Local.Matches(g.Login, p.Login)); } }
    }

    public partial class SPGroup : SPPrincipal
    {
        internal SPGroup(PrincipalData p, SiteData site) : base(p, site) { }
        /// <summary>
        /// The description is always empty in this stub, unlike SharePoint, which returns the text
        /// stored on the group.
        /// </summary>
        public string Description { get { return ""; } }
        public SPUserCollection Users
        {
            get
            {
                var members = p.Members;
                return new SPUserCollection(site, () => members.Select(m => SPFarm.Local.FindPrincipal(m)).Where(x => x != null && x.Type != SPPrincipalType.SharePointGroup));
            }
        }
    }

    public partial class SPUserCollection : IEnumerable<SPUser>
    {
        private readonly SiteData site;
        private readonly Func<IEnumerable<PrincipalData>> source;
        internal SPUserCollection(SiteData site, Func<IEnumerable<PrincipalData>> source) { this.site = site; this.source = source; }

        private List<PrincipalData> Items { get { return source().ToList(); } }
        private SPUser Wrap(PrincipalData p) { return new SPUser(p, site); }

        public int Count { get { return Items.Count; } }
        public SPUser this[int index] { get { return Wrap(Items[index]); } }
        public SPUser this[string loginName]
        {
            get
            {
                string l = Model.NormLogin(loginName);
                if (string.Equals(l, Model.SystemLogin, StringComparison.OrdinalIgnoreCase)) return Wrap(SPUser.SystemData);
                var p = Items.FirstOrDefault(x => string.Equals(x.Login, l, StringComparison.OrdinalIgnoreCase));
                if (p == null) throw new SPException("User cannot be found.");
                return Wrap(p);
            }
        }
        public SPUser GetByID(int id)
        {
            if (id == Model.SystemAccountId) return Wrap(SPUser.SystemData);
            var p = Items.FirstOrDefault(x => x.Id == id);
            if (p == null) throw new SPException("User cannot be found.");
            return Wrap(p);
        }
        public SPUser GetByEmail(string emailAddress)
        {
            var p = Items.FirstOrDefault(x => !string.IsNullOrEmpty(x.Email) && string.Equals(x.Email, emailAddress, StringComparison.OrdinalIgnoreCase));
            if (p == null) throw new SPException("User cannot be found.");
            return Wrap(p);
        }
        public IEnumerator<SPUser> GetEnumerator() { return Items.Select(Wrap).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class SPGroupCollection : IEnumerable<SPGroup>
    {
        private readonly SiteData site;
        private readonly Func<PrincipalData, bool> filter;
        internal SPGroupCollection(SiteData site, Func<PrincipalData, bool> filter = null) { this.site = site; this.filter = filter ?? (g => true); }
        /// <summary>
        /// Groups come from the whole farm whatever site is passed, unlike SharePoint, where each
        /// site collection has its own groups.
        /// </summary>
        private List<PrincipalData> Items { get { return SPFarm.Local.Principals.Where(p => p.Type == SPPrincipalType.SharePointGroup && filter(p)).ToList(); } }
        public int Count { get { return Items.Count; } }
        public SPGroup this[int index] { get { return new SPGroup(Items[index], site); } }
        public SPGroup this[string name]
        {
            get
            {
                var g = Items.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (g == null) throw new SPException("Group cannot be found.");
                return new SPGroup(g, site);
            }
        }
        public SPGroup GetByID(int id)
        {
            var g = Items.FirstOrDefault(x => x.Id == id);
            if (g == null) throw new SPException("Group cannot be found.");
            return new SPGroup(g, site);
        }
        public IEnumerator<SPGroup> GetEnumerator() { return Items.Select(g => new SPGroup(g, site)).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>Identifies a user for opening a site as that user (the stand-in keeps the login).</summary>
    public sealed partial class SPUserToken
    {
        internal readonly string Login;   // null = system account
        internal SPUserToken(string login) { Login = login; }

        public static SPUserToken SystemAccount { get { return new SPUserToken(null); } }

        public bool CompareUser(SPUserToken userTokenCheck)
        {
            if (userTokenCheck == null) return false;
            return string.Equals(Login ?? Model.SystemLogin, userTokenCheck.Login ?? Model.SystemLogin, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static partial class SPSecurity
    {
        public delegate void CodeToRunElevated();

        [ThreadStatic] private static int elevated;
        private static bool catchAccessDenied = true;

        public static bool CatchAccessDeniedException { get { return catchAccessDenied; } set { catchAccessDenied = value; } }

        internal static bool IsElevated { get { return elevated > 0; } }

        /// <summary>Runs the code as the system account: SPSite objects created inside see and may do everything.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            if (secureCode == null) throw new ArgumentNullException("secureCode");
            elevated++;
            try { secureCode(); }
            finally { elevated--; }
        }
    }
}
