// Stand-in for SharePoint 2010's object model (not the real product): page base, InputForm* controls, people picker, grid/tree, menu item, CSS/script links, site hierarchy data source.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint.WebControls
{
    // ------------------------------------------------------------------ page base

    /// <summary>Base of application pages under _layouts: a page that knows the web of its request.</summary>
    public partial class UnsecuredLayoutsPageBase : Page
    {
        /// <summary>The web the request is addressed to (SPContext.Current.Web).</summary>
        public SPWeb Web
        {
            get { return SPContext.Current.Web; }
        }
    }

    // ------------------------------------------------------------------ InputForm* controls

    /// <summary>
    /// A section of an administration form: a title and a description on the left, controls on the right.
    /// Child controls declared in markup are rendered as the section's controls. SharePoint's template tags
    /// (&lt;Template_Description&gt;, &lt;Template_InputFormControls&gt;) may wrap them; the tags themselves are dropped.
    /// </summary>
    [ParseChildren(false)]
    [PersistChildren(true)]
    public partial class InputFormSection : UserControl
    {
        public string Title
        {
            get { return (string)ViewState["Title"] ?? ""; }
            set { ViewState["Title"] = value; }
        }

        public string Description
        {
            get { return (string)ViewState["Description"] ?? ""; }
            set { ViewState["Description"] = value; }
        }

        /// <summary>When true the controls start hidden; clicking the title shows them.</summary>
        public bool Collapsed
        {
            get { object o = ViewState["Collapsed"]; return o != null && (bool)o; }
            set { ViewState["Collapsed"] = value; }
        }

        public string CssClass
        {
            get { return (string)ViewState["CssClass"] ?? "ms-inputformsection"; }
            set { ViewState["CssClass"] = value; }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div id=\"" + ClientID + "\" class=\"" + HttpUtility.HtmlAttributeEncode(CssClass) + "\">");
            writer.Write("<h3 class=\"ms-standardheader\"" +
                (Collapsed ? " style=\"cursor:pointer\" onclick=\"var d=document.getElementById('" + ClientID + "_controls');d.style.display=d.style.display=='none'?'':'none';\"" : "") +
                ">" + Title + "</h3>");
            if (Description.Length > 0)
                writer.Write("<div class=\"ms-descriptiontext\">" + Description + "</div>");
            writer.Write("<div id=\"" + ClientID + "_controls\" class=\"ms-authoringcontrols\"" + (Collapsed ? " style=\"display:none\"" : "") + ">");
            InputFormRendering.RenderChildren(this, writer);
            writer.Write("</div></div>");
        }
    }

    /// <summary>One labelled row of an InputFormSection; child controls declared in markup are rendered under the label
    /// (a SharePoint &lt;Template_Control&gt; wrapper tag is dropped).</summary>
    [ParseChildren(false)]
    [PersistChildren(true)]
    public partial class InputFormControl : UserControl
    {
        public string LabelText
        {
            get { return (string)ViewState["LabelText"] ?? ""; }
            set { ViewState["LabelText"] = value; }
        }

        /// <summary>The id of the control the label is for (optional).</summary>
        public string LabelAssociatedControlId
        {
            get { return (string)ViewState["LabelAssociatedControlId"] ?? ""; }
            set { ViewState["LabelAssociatedControlId"] = value; }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div id=\"" + ClientID + "\" class=\"ms-inputformcontrol\">");
            if (LabelText.Length > 0)
            {
                string forId = "";
                if (LabelAssociatedControlId.Length > 0)
                {
                    Control target = NamingContainer == null ? null : NamingContainer.FindControl(LabelAssociatedControlId);
                    if (target != null) forId = " for=\"" + target.ClientID + "\"";
                }
                writer.Write("<label class=\"ms-authoringcontrols\"" + forId + ">" + LabelText + "</label><br/>");
            }
            InputFormRendering.RenderChildren(this, writer);
            writer.Write("</div>");
        }
    }

    internal static class InputFormRendering
    {
        private static readonly Regex TemplateTag = new Regex(@"</?Template_\w+\s*>", RegexOptions.IgnoreCase);

        /// <summary>Renders the children, leaving out SharePoint's template wrapper tags found in literal text.</summary>
        public static void RenderChildren(Control control, HtmlTextWriter writer)
        {
            foreach (Control child in control.Controls)
            {
                LiteralControl literal = child as LiteralControl;
                if (literal != null) writer.Write(TemplateTag.Replace(literal.Text, ""));
                else child.RenderControl(writer);
            }
        }
    }

    public partial class InputFormTextBox : TextBox
    {
    }

    /// <summary>A check box whose label is LabelText (ASP.NET's Text).</summary>
    public partial class InputFormCheckBox : CheckBox
    {
        public string LabelText
        {
            get { return Text; }
            set { Text = value; }
        }
    }

    public partial class InputFormRequiredFieldValidator : RequiredFieldValidator
    {
    }

    public partial class InputFormCustomValidator : CustomValidator
    {
    }

    // ------------------------------------------------------------------ grid and tree

    public partial class SPGridView : GridView
    {
    }

    public partial class SPTreeView : TreeView
    {
    }

    // ------------------------------------------------------------------ people picker

    /// <summary>One entry of an entity editor: a typed value and, when resolved, the principal it names.</summary>
    public partial class PickerEntity
    {
        private readonly Hashtable entityData = new Hashtable();

        /// <summary>The login (users, security groups) or group name (SharePoint groups); the typed text when unresolved.</summary>
        public string Key { get; set; }
        public string DisplayText { get; set; }
        public string Description { get; set; }
        public string EntityType { get; set; }
        public bool IsResolved { get; set; }

        /// <summary>Data about the principal; "PrincipalType" holds an SPPrincipalType name ("User", "SecurityGroup", "SharePointGroup").</summary>
        public Hashtable EntityData
        {
            get { return entityData; }
        }

        public override string ToString()
        {
            return Key;
        }
    }

    /// <summary>
    /// A box where entities are typed, separated by ';'. The typed text is posted under the control's UniqueID;
    /// on postback each entry is resolved (ValidateEntity) and the entries become Entities.
    /// </summary>
    public abstract partial class EntityEditor : Control, IPostBackDataHandler
    {
        private readonly ArrayList entities = new ArrayList();

        /// <summary>The entries, resolved or not (PickerEntity).</summary>
        public ArrayList Entities
        {
            get { return entities; }
        }

        /// <summary>The resolved entries (PickerEntity).</summary>
        public ArrayList ResolvedEntities
        {
            get
            {
                ArrayList resolved = new ArrayList();
                foreach (PickerEntity e in entities) if (e.IsResolved) resolved.Add(e);
                return resolved;
            }
        }

        /// <summary>The keys of the entries, joined with ','.</summary>
        public string CommaSeparatedAccounts
        {
            get
            {
                List<string> keys = new List<string>();
                foreach (PickerEntity e in entities) keys.Add(e.Key);
                return string.Join(",", keys.ToArray());
            }
        }

        public bool AllowEmpty { get; set; } = true;
        public bool MultiSelect { get; set; } = true;
        public bool ValidatorEnabled { get; set; }
        public bool PlaceButtonsUnderEntityEditor { get; set; }
        public int Rows { get; set; } = 3;
        public string Width { get; set; } = "";
        public string CssClass { get; set; } = "";
        public string ErrorMessage { get; set; } = "";

        /// <summary>Resolves one entry in place (sets Key, DisplayText, IsResolved, EntityData).</summary>
        public abstract PickerEntity ValidateEntity(PickerEntity needsValidation);

        /// <summary>Replaces the entries with those of a ';'-separated text and resolves each.</summary>
        public void UpdateEntities(string text)
        {
            entities.Clear();
            foreach (string part in (text ?? "").Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string value = part.Trim();
                if (value.Length == 0) continue;
                bool known = false;
                foreach (PickerEntity e in entities)
                    if (string.Equals(e.Key, value, StringComparison.OrdinalIgnoreCase)) known = true;
                if (known) continue;
                entities.Add(ValidateEntity(new PickerEntity { Key = value, DisplayText = value }));
                if (!MultiSelect) break;
            }
        }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            string before = CommaSeparatedAccounts;
            UpdateEntities(postCollection[postDataKey]);
            return before != CommaSeparatedAccounts;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (Page != null) Page.RegisterRequiresPostBack(this);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            List<string> keys = new List<string>();
            List<string> unresolved = new List<string>();
            foreach (PickerEntity e in entities)
            {
                keys.Add(e.Key);
                if (!e.IsResolved) unresolved.Add(e.Key);
            }
            string value = HttpUtility.HtmlEncode(string.Join("; ", keys.ToArray()));
            string style = Width.Length > 0 ? " style=\"width:" + HttpUtility.HtmlAttributeEncode(Width) + "\"" : "";

            writer.Write("<div id=\"" + ClientID + "\" class=\"ms-entityeditor " + HttpUtility.HtmlAttributeEncode(CssClass) + "\">");
            if (Rows > 1)
                writer.Write("<textarea name=\"" + UniqueID + "\" id=\"" + ClientID + "_editor\" rows=\"" + Rows + "\"" + style + ">" + value + "</textarea>");
            else
                writer.Write("<input type=\"text\" name=\"" + UniqueID + "\" id=\"" + ClientID + "_editor\" value=\"" + value + "\"" + style + " />");
            if (unresolved.Count > 0)
                writer.Write("<div class=\"ms-error\">No exact match was found: " + HttpUtility.HtmlEncode(string.Join("; ", unresolved.ToArray())) + "</div>");
            else if (ValidatorEnabled && !AllowEmpty && entities.Count == 0 && Page != null && Page.IsPostBack && ErrorMessage.Length > 0)
                writer.Write("<div class=\"ms-error\">" + HttpUtility.HtmlEncode(ErrorMessage) + "</div>");
            writer.Write("</div>");
        }
    }

    public abstract partial class EntityEditorWithPicker : EntityEditor
    {
    }

    /// <summary>
    /// The people picker: entries are resolved against the users and groups of the current web
    /// (SPUtility.ResolvePrincipal), limited to the kinds SelectionSet names ("User", "SecGroup", "SPGroup", "DL").
    /// </summary>
    public partial class PeopleEditor : EntityEditorWithPicker
    {
        public string SelectionSet { get; set; } = "User";
        public string SharePointGroup { get; set; } = "";

        private SPPrincipalType SelectedTypes
        {
            get
            {
                SPPrincipalType types = SPPrincipalType.None;
                foreach (string part in (SelectionSet ?? "").Split(','))
                {
                    switch (part.Trim().ToLowerInvariant())
                    {
                        case "user": types |= SPPrincipalType.User; break;
                        case "secgroup": types |= SPPrincipalType.SecurityGroup; break;
                        case "spgroup": types |= SPPrincipalType.SharePointGroup; break;
                        case "dl": types |= SPPrincipalType.DistributionList; break;
                    }
                }
                return types == SPPrincipalType.None ? SPPrincipalType.User : types;
            }
        }

        public override PickerEntity ValidateEntity(PickerEntity needsValidation)
        {
            needsValidation.IsResolved = false;
            SPContext context = SPContext.Current;
            SPWeb web = context == null ? null : context.Web;
            if (web == null) return needsValidation;

            SPPrincipalInfo info = SPUtility.ResolvePrincipal(web, needsValidation.Key, SelectedTypes, SPPrincipalSource.All, null, false);
            if (info == null || (info.PrincipalType & SelectedTypes) == 0) return needsValidation;

            needsValidation.Key = info.LoginName;
            needsValidation.DisplayText = string.IsNullOrEmpty(info.DisplayName) ? info.LoginName : info.DisplayName;
            needsValidation.EntityType = info.PrincipalType == SPPrincipalType.User ? "User"
                : info.PrincipalType == SPPrincipalType.SharePointGroup ? "SPGroup" : "SecGroup";
            needsValidation.IsResolved = true;
            needsValidation.EntityData["PrincipalType"] = info.PrincipalType.ToString();
            needsValidation.EntityData["AccountName"] = info.LoginName;
            needsValidation.EntityData["DisplayName"] = needsValidation.DisplayText;
            if (!string.IsNullOrEmpty(info.Email)) needsValidation.EntityData["Email"] = info.Email;
            return needsValidation;
        }
    }

    // ------------------------------------------------------------------ links, menu item, placeholders

    /// <summary>Adds a style sheet to the page: renders &lt;link rel="stylesheet" href="Name"&gt;.</summary>
    public partial class CssRegistration : Control
    {
        public string Name { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            if (string.IsNullOrEmpty(Name)) return;
            writer.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + HttpUtility.HtmlAttributeEncode(ResolveUrl(Name)) + "\" />");
        }
    }

    /// <summary>Adds a script to the page: renders &lt;script src="Name"&gt; (a bare file name is taken from /_layouts/).</summary>
    public partial class ScriptLink : Control
    {
        public string Name { get; set; }
        public bool LoadAfterUI { get; set; }
        public bool Localizable { get; set; }
        public bool OnDemand { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            if (string.IsNullOrEmpty(Name)) return;
            string src = Name.StartsWith("/") || Name.StartsWith("~") || Name.Contains("://") ? ResolveUrl(Name) : "/_layouts/" + Name;
            writer.Write("<script type=\"text/javascript\" src=\"" + HttpUtility.HtmlAttributeEncode(src) + "\"></script>");
        }
    }

    /// <summary>SharePoint's form digest (a request-forgery token). The stand-in checks no digest and renders nothing.</summary>
    public partial class FormDigest : Control
    {
        protected override void Render(HtmlTextWriter writer)
        {
        }
    }

    /// <summary>A placeholder filled by features' controls in SharePoint; the stand-in delegates to nothing.</summary>
    public partial class DelegateControl : Control
    {
        public string ControlId { get; set; }
        public string Scope { get; set; }
        public bool AllowMultipleControls { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
        }
    }

    /// <summary>An item of a SharePoint menu (e.g. a list's New menu): renders a link with its icon and text.
    /// It is left out when the current user lacks Permissions on the context list (or web).</summary>
    public partial class MenuItemTemplate : Control
    {
        public string Text { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public string ClientOnClickNavigateUrl { get; set; }
        public string ClientOnClickScript { get; set; }
        public SPBasePermissions Permissions { get; set; } = SPBasePermissions.EmptyMask;

        /// <summary>ClientOnClickNavigateUrl with a leading "~sitecollection" or "~site" replaced by that url.</summary>
        public string ResolvedNavigateUrl
        {
            get
            {
                string url = ClientOnClickNavigateUrl ?? "";
                SPContext context = SPContext.Current;
                if (url.StartsWith("~sitecollection", StringComparison.OrdinalIgnoreCase))
                    return context.Site.Url.TrimEnd('/') + url.Substring("~sitecollection".Length);
                if (url.StartsWith("~site", StringComparison.OrdinalIgnoreCase))
                    return context.Web.Url.TrimEnd('/') + url.Substring("~site".Length);
                return url;
            }
        }

        private bool Allowed()
        {
            if (Permissions == SPBasePermissions.EmptyMask) return true;
            SPContext context = SPContext.Current;
            if (context == null) return false;
            if (context.List != null) return context.List.DoesUserHavePermissions(Permissions);
            return context.Web != null && context.Web.DoesUserHavePermissions(Permissions);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (!Allowed()) return;
            string href = string.IsNullOrEmpty(ClientOnClickNavigateUrl) ? "#" : ResolvedNavigateUrl;
            writer.Write("<a class=\"ms-menuitem\" href=\"" + HttpUtility.HtmlAttributeEncode(href) + "\"");
            if (!string.IsNullOrEmpty(Description)) writer.Write(" title=\"" + HttpUtility.HtmlAttributeEncode(Description) + "\"");
            if (!string.IsNullOrEmpty(ClientOnClickScript)) writer.Write(" onclick=\"" + HttpUtility.HtmlAttributeEncode(ClientOnClickScript) + "\"");
            writer.Write(">");
            if (!string.IsNullOrEmpty(ImageUrl)) writer.Write("<img src=\"" + HttpUtility.HtmlAttributeEncode(ImageUrl) + "\" alt=\"\" />");
            writer.Write(HttpUtility.HtmlEncode(Text ?? ""));
            writer.Write("</a>");
        }
    }

    // ------------------------------------------------------------------ site hierarchy data source

    /// <summary>
    /// The webs under Web as a hierarchical data source (for a TreeView): each node is a web (text = Title,
    /// value and link = Url) whose children are the subwebs the current user can see.
    /// </summary>
    public partial class SPHierarchyDataSourceControl : HierarchicalDataSourceControl
    {
        private SPWeb web;

        /// <summary>The root web of the hierarchy (SPContext.Current.Web when not set).</summary>
        public SPWeb Web
        {
            get { return web ?? (SPContext.Current == null ? null : SPContext.Current.Web); }
            set { web = value; }
        }

        public string RootWebId { get; set; }
        public string RootContextObject { get; set; }
        public bool ShowFolderChildren { get; set; }
        public bool ShowListChildren { get; set; }
        public bool ShowDocLibChildren { get; set; }
        public bool IncludeDiscussionFolders { get; set; }

        protected override HierarchicalDataSourceView GetHierarchicalView(string viewPath)
        {
            return new SPHierarchyDataSourceView(this, viewPath);
        }

        public override void DataBind()
        {
            base.DataBind();
            OnDataSourceChanged(EventArgs.Empty);
        }

        private sealed class SPHierarchyDataSourceView : HierarchicalDataSourceView
        {
            private readonly SPHierarchyDataSourceControl owner;
            private readonly string viewPath;

            public SPHierarchyDataSourceView(SPHierarchyDataSourceControl owner, string viewPath)
            {
                this.owner = owner;
                this.viewPath = viewPath;
            }

            public override IHierarchicalEnumerable Select()
            {
                SPWeb root = owner.Web;
                var nodes = new SPWebHierarchyEnumerable();
                if (root == null) return nodes;
                if (string.IsNullOrEmpty(viewPath)) nodes.Add(new SPWebHierarchyData(root, null));
                else
                {
                    SPWebHierarchyData found = SPWebHierarchyData.Find(new SPWebHierarchyData(root, null), viewPath);
                    if (found != null) foreach (SPWebHierarchyData child in found.GetChildren()) nodes.Add(child);
                }
                return nodes;
            }
        }
    }

    internal sealed class SPWebHierarchyEnumerable : List<SPWebHierarchyData>, IHierarchicalEnumerable
    {
        public IHierarchyData GetHierarchyData(object enumeratedItem)
        {
            return (IHierarchyData)enumeratedItem;
        }
    }

    /// <summary>One web of the hierarchy.</summary>
    internal sealed class SPWebHierarchyData : IHierarchyData, INavigateUIData
    {
        private readonly SPWeb web;
        private readonly SPWebHierarchyData parent;
        private readonly string title, url, path;

        public SPWebHierarchyData(SPWeb web, SPWebHierarchyData parent)
        {
            this.web = web;
            this.parent = parent;
            title = web.Title;
            url = web.Url;
            path = web.ID.ToString();
        }

        public static SPWebHierarchyData Find(SPWebHierarchyData node, string path)
        {
            if (string.Equals(node.path, path, StringComparison.OrdinalIgnoreCase)) return node;
            foreach (SPWebHierarchyData child in node.GetChildren())
            {
                SPWebHierarchyData found = Find(child, path);
                if (found != null) return found;
            }
            return null;
        }

        private SPWebHierarchyEnumerable children;

        public SPWebHierarchyEnumerable GetChildren()
        {
            if (children == null)
            {
                children = new SPWebHierarchyEnumerable();
                foreach (SPWeb sub in web.GetSubwebsForCurrentUser()) children.Add(new SPWebHierarchyData(sub, this));
            }
            return children;
        }

        IHierarchicalEnumerable IHierarchyData.GetChildren() { return GetChildren(); }
        IHierarchyData IHierarchyData.GetParent() { return parent; }
        public bool HasChildren { get { return GetChildren().Count > 0; } }
        public object Item { get { return web; } }
        public string Path { get { return path; } }
        public string Type { get { return "SPWeb"; } }

        public string Name { get { return title; } }
        public string Value { get { return url; } }
        public string NavigateUrl { get { return url; } }
        public string Description { get { return url; } }

        public override string ToString() { return title; }
    }
}
