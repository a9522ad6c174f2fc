/*
 * Shows a SharePoint hierarchy tree rooted at a web chosen by URL, with localized button and label
 * text. The URL starts as the current web on first load, and on postbacks it is whatever is posted
 * back in the URL box. Page_Load opens that site and web, checks that the user may view pages, and
 * binds the tree's data source. If the check or any open or bind fails, ShowError hides the tree
 * panel and shows the error panel. A "debug" request key makes CreateChildControls add script and
 * style includes, and OnUnload disposes the objects Page_Load opened.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.Security;
using System.IO;
using System.Security;
using System.Security.Permissions;

namespace Elnerex.SharePoint.ConnectSP
{
    public class SiteTree : UnsecuredLayoutsPageBase
    {
        /// <summary>
        /// True when the request holds a "debug" key in any of the collections the request indexer
        /// searches, whatever its value, even an empty one.
        /// </summary>
        private bool IsDebug = (System.Web.HttpContext.Current.Request["debug"] != null);
        /// <summary>
        /// A new value is made for each page instance, so it differs on every request and postback.
        /// </summary>
        protected string PageID = System.Guid.NewGuid().ToString();
        protected HtmlContainerControl select;
        protected HtmlContainerControl tree;
        protected TextBox urlInput;
        protected SPTreeView TreeView1;
        protected string InvalidPercentMsg;
        protected SPHierarchyDataSourceControl TreeViewDataSource1;
        protected string CurrentWebUrl;
        protected Label NewSiteLabel;
        protected Label SiteTreeLabel;
        protected Label ListContentHeader;
        protected HtmlInputHidden slctSrchSiteTxt;
        protected HtmlInputButton selectLinkButton;
        protected HtmlInputButton CancelButton;
        protected HtmlContainerControl SiteTreePanel;
        protected HtmlContainerControl ErrorPanel;
        protected Label ErrorLabel;
        protected string ErrorMessage;
        // the web the tree reads and its site stay open until the page unloads, after the tree has rendered
        private SPSite treeSite;
        private SPWeb treeWeb;
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void CreateChildControls()
        {
            //--------------------Start Debug--------------------
            if (IsDebug)
            {
                // Script paths are built on the URL of the context web, not on the URL typed into
                // the box.
                string relPath = SPContext.Current.Web.Url + "/" + Common.ELNEREX_LAYOUTS_PATH;

                this.Page.ClientScript.RegisterClientScriptInclude("jquery.js", ResolveClientUrl(relPath + "lib/jQuery/js/jquery.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("jquery-ui.js", ResolveClientUrl(relPath + "lib/jQuery/js/jquery-ui.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("jquery-ui-i18n.js", ResolveClientUrl(relPath + "lib/jQuery/js/jquery-ui-i18n.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("json2.js", ResolveClientUrl(relPath + "lib/json2.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("splCommon.js", ResolveClientUrl(relPath + "scripts/splCommon.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("spLinker.js", ResolveClientUrl(relPath + "scripts/spLinker.js"));

                // Header is null when the page has no server-side head element, and then no
                // stylesheet is added.
                if (this.Page.Header != null)
                {
                    // The href is relative, so the browser resolves it against the page's own URL
                    // rather than against relPath.
                    this.Page.Header.InnerHtml += "<link rel=\"stylesheet\" type=\"text/css\" href=\"lib/jQuery/css/theme/jquery-ui.css\" />";
                }
            }
            //--------------------End Debug--------------------
        }
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void OnInit(System.EventArgs e)
        {
            base.OnInit(e);
        }

        protected void Page_Load(object sender, System.EventArgs e)
        {

            // Saved so that the finally block can put the flag back however the load ends.
            bool oldCatch = SPSecurity.CatchAccessDeniedException;

            try
            {
                // With this off, access denied surfaces as an exception that the catches below
                // handle, instead of SharePoint handling it on its own terms.
                SPSecurity.CatchAccessDeniedException = false;
                if (!IsPostBack)
                {
                    // Only set on first load; on postbacks the posted value is kept, so the tree
                    // follows what the user entered.
                    urlInput.Text = SPContext.Current.Web.Url;


                    selectLinkButton.Value = Localization.GetResourceString("SiteTree_Continue");
                    CancelButton.Value = Localization.GetResourceString("SiteTree_Back");
                    slctSrchSiteTxt.Value = Localization.GetResourceString("SearchTask_NewSiteText");
                    NewSiteLabel.Text = Localization.GetResourceString("SiteTree_PageHeader");
                    SiteTreeLabel.Text = Localization.GetResourceString("SiteTree_TreeHeader");
                    ListContentHeader.Text = Localization.GetResourceString("SiteTree_ContentHeader");

                }

                // The constructor is outside the inner try, so a malformed or unknown URL lands in
                // the outer catch and shows the client error text. Both objects are kept in fields
                // for OnUnload.
                SPSite site = treeSite = new SPSite(urlInput.Text);
                {
                    // OpenWeb with no argument opens the web addressed by the URL given to the
                    // SPSite, not necessarily the root web.
                    SPWeb siteWeb = treeWeb = site.OpenWeb();
                    {
                        try
                        {
                            // CurrentUser is null for anonymous users, who get the same message as
                            // users without ViewPages.
                            if (siteWeb.CurrentUser == null || !siteWeb.DoesUserHavePermissions(SPBasePermissions.ViewPages))
                            {
                                ShowError(Localization.GetResourceString("SendTasks_InvalidWeb"));
                            }
                            else
                            {
                                SiteTreePanel.Visible = true;
                                ErrorPanel.Visible = false;

                                // Holds the site collection URL, even when the tree is rooted at a
                                // subweb.
                                CurrentWebUrl = site.Url;

                                TreeViewDataSource1.Web = siteWeb;
                                // Rooting the tree at the opened web's ID makes the tree start at
                                // the chosen web rather than at the site root.
                                TreeViewDataSource1.RootWebId = siteWeb.ID.ToString();
                                TreeViewDataSource1.RootContextObject = null;
                                TreeViewDataSource1.DataBind();
                            }
                        }
                        catch (FileNotFoundException err)
                        {
                            ShowError(Localization.GetResourceString("SendTasks_InvalidWeb"));

                            // The trace is tagged with this method's name, "Page_Load".
                            Elnerex.SharePoint.ConnectSP.Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, err);

                            if (Common.THROW_ERR)
                                throw;
                        }
                        catch (UnauthorizedAccessException err)
                        {
                            ShowError(Localization.GetResourceString("SendTasks_InvalidWeb"));

                            Elnerex.SharePoint.ConnectSP.Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, err);

                            if (Common.THROW_ERR)
                                throw;
                        }
                        catch (System.Threading.ThreadAbortException)
                        {
                            // The abort is not traced. The runtime raises it again when this block
                            // ends, whatever THROW_ERR is.
                            ShowError(Localization.GetResourceString("SendTasks_InvalidWeb"));

                            if (Common.THROW_ERR)
                                throw;
                        }
                        catch (Exception)
                        {
                            ShowError(Localization.GetResourceString("SendTask_ClientError"));

                            // Any rethrow here reaches the outer catch, which replaces the message
                            // with the client error text and rethrows again if THROW_ERR is set.
                            if (Common.THROW_ERR)
                                throw;
                        }
                    }
                }
            }
            catch (Exception)
            {
                ShowError(Localization.GetResourceString("SendTask_ClientError"));

                if (Common.THROW_ERR)
                    throw;
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = oldCatch;
            }
        }

        protected override void OnUnload(EventArgs e)
        {
            // The fields stay null if Page_Load failed before opening, so each is checked. The web
            // is disposed before its site.
            if (treeWeb != null)
            {
                treeWeb.Dispose();
            }
            if (treeSite != null)
            {
                treeSite.Dispose();
            }
            base.OnUnload(e);
        }

        /// <summary>
        /// The text goes both to the visible label and to the ErrorMessage field.
        /// </summary>
        protected void ShowError(string Message)
        {
            SiteTreePanel.Visible = false;
            ErrorPanel.Visible = true;
            ErrorLabel.Text = Message;
            ErrorMessage = Message;
        }

        /// <summary>
        /// Starts with the context web's ID and replaces it with the ID of the web at WebUrl, also
        /// storing that web's URL in CurrentWebUrl. Failures to open propagate to the caller.
        /// </summary>
        protected string GetWebID(string WebUrl)
        {
            string result = SPContext.Current.Web.ID.ToString();

            using (SPSite s = new SPSite(WebUrl))
            {
                using (SPWeb w = s.OpenWeb())
                {
                    result = w.ID.ToString();
                    CurrentWebUrl = w.Url;
                }
            }

            return result;
        }

        protected void TreeView1_SelectedNodeChanged(object sender, EventArgs e)
        {
        }
}
}
