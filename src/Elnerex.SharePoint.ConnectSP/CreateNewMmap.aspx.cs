/*
 * Code-behind for the page that creates a new .mmap map and lets the user pick a template for it.
 * OnLoad fills the localized labels and picks the language used to find the templates library. On
 * the first request it checks a site-collection feature: when the feature is active, loadTemplates
 * lists the stub (blank) map first and then the other .mmap items as radio options; otherwise the
 * template section is hidden. serviceUrl, UseTemplateFlag and MeetingInstanceId carry values that
 * the page markup reads.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Security.Permissions;
using System.Globalization;
using Microsoft.SharePoint.Meetings;

namespace Elnerex.SharePoint.ConnectSP
{
    /// <summary>
    /// CreateNewMmap
    /// This class implements the code-behind for the CreateNewMmap.aspx
    /// The new file's name can be selected by the user, including replacing it with a stub where the tooltip was used as the filename
    /// </summary>
    public class CreateNewMmap : UnsecuredLayoutsPageBase
    {
        /// <summary>
        /// Filled in OnLoad on every request from Common.GetServiceUrl("Common.svc"); it is
        /// protected so the .aspx markup can read it.
        /// </summary>
        protected string serviceUrl = "";
        /// <summary>
        /// Starts false on every request and only loadTemplates sets it true, so it is true only on
        /// a first request where templates were actually listed; templatesNotActive sets it back to
        /// false.
        /// </summary>
        protected bool UseTemplateFlag = false;

        /// <summary>
        /// Controls declared in the .aspx markup; ASP.NET assigns these protected fields by
        /// matching control IDs, so the names must stay in step with the markup.
        /// </summary>
        protected Button ui_OkButton;
        protected Button ui_CancelButton;
        protected TextBox ui_fileName;
        protected Literal NewForm_Title;
        protected Literal NewForm_Description;
        protected RadioButtonList ui_templates;
        protected Literal NewForm_Templates;
        protected Literal NewForm_FileName;
        protected Literal ui_fileExtension;
        protected Literal ui_returnLink;
        /// <summary>
        /// Receives the meeting instance ID only when the current web is a meeting workspace;
        /// otherwise it keeps its markup value.
        /// </summary>
        protected Label MeetingInstanceId;

        /// <summary>
        /// LCID passed to Localization when looking up the templates library title: the web's
        /// language, or the user's UI culture on a multilingual web.
        /// </summary>
        private uint language;

        protected readonly string ELNEREX_LAYOUTS_PATH = Common.ELNEREX_LAYOUTS_PATH;
        protected readonly string ELNEREX_VTIBIN_PATH = Common.ELNEREX_VTIBIN_PATH;
        protected HtmlContainerControl NewForm_Panel;

        /// <summary>
        /// Runs on every request, first loads and postbacks alike; the template list itself is
        /// built only on the first request, further down.
        /// </summary>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void OnLoad(EventArgs e)
        {
            serviceUrl = Common.GetServiceUrl("Common.svc");
            NewForm_FileName.Text = Localization.GetResourceString("NewForm_FileName");
            NewForm_Description.Text = Localization.GetResourceString("NewForm_Description");
            NewForm_Title.Text = Localization.GetResourceString("NewForm_Heading");
            NewForm_Templates.Text = Localization.GetResourceString("NewForm_Templates");
            ui_OkButton.Text = Localization.GetResourceString("NewForm_OK");
            ui_CancelButton.Text = Localization.GetResourceString("NewForm_Cancel");
            ui_returnLink.Text = Localization.GetResourceString("NewForm_ReturnLink");
            // An int converts implicitly to a pixel Unit, so the file name box is 500px wide.
            ui_fileName.Width = 500;
            SPWeb web = SPContext.Current.Web;
            // 1033 (English, United States) is the fallback LCID when there is no current web.
            language = web != null ? web.Language : 1033;
            // The property is looked up by reflection, so this compiles and runs whether or not
            // the SPWeb type exposes IsMultilingual; when it is missing, the web's own language
            // stays in use.
            PropertyInfo pi = web.GetType().GetProperty("IsMultilingual");
            if (pi != null)
            {
                if ((bool)pi.GetValue(web, null))
                {
                    // On a multilingual web the user's UI culture decides: a user browsing in
                    // German gets 1031, and the library title is then looked up in German.
                    language = (uint)CultureInfo.CurrentUICulture.LCID;
                }
            }
            // On postbacks the radio list is not rebuilt and UseTemplateFlag stays false, so the
            // list's items come only from the control's restored state.
            if (!Page.IsPostBack)
            {
                // isTemplatesFeatureActive also hides NewForm_Panel when it returns true, so this
                // one call both decides the branch and changes the UI.
                if (isTemplatesFeatureActive()) loadTemplates(); else templatesNotActive();
            }
            if (web != null)
            {
                if (SPMeeting.IsMeetingWorkspaceWeb(web))
                {
                    SPMeeting meeting = SPMeeting.GetMeetingInformation(web);
                    MeetingInstanceId.Text = meeting.InstanceId.ToString();
                }
            }
            // The base load runs only after the labels, the language and the template list are set
            // up.
            base.OnLoad(e);
        }

        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void CreateChildControls()
        {
            // The path resolves relative to this page's folder, so json2.js must sit in a lib
            // subfolder beside the page.
            Page.ClientScript.RegisterClientScriptInclude("json2.js", ResolveClientUrl("lib/json2.js"));
        }


 
        /// <summary>
        /// Gets the folder a list view points at from its RootFolder query parameter. A relative
        /// URL is prefixed with the site URL first so that Uri can parse it. For example, a
        /// relative AllItems.aspx URL whose query carries an encoded RootFolder becomes absolute;
        /// ParseQueryString decodes the value, and GetFolder turns it into the folder.
        /// </summary>
        private string GetRootFolder(string sourceUrl)
        {
            try
            {
                // We need to define the baseUri using local server name if it's not specified
                string baseUri = sourceUrl.Contains(SPContext.Current.Site.Url) ? sourceUrl : SPContext.Current.Site.Url + sourceUrl;

                // Parse the QueryString
                System.Collections.Specialized.NameValueCollection paramList = HttpUtility.ParseQueryString(new Uri(baseUri).Query);
                // The most important parameter is RootFolder
                SPFolder folder = SPContext.Current.Web.GetFolder(paramList["RootFolder"]);

                // SPFolder.Url is relative to the web, not an absolute URL.
                return folder.Url;
            }
            catch (Exception exp)
            {
                // Errors are logged under the method name; Common.THROW_ERR decides whether the
                // exception goes on to the caller or an empty string is returned.
                Elnerex.SharePoint.ConnectSP.Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, exp);
                if (Common.THROW_ERR) throw;
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads data from a file into an array of bytes.
        /// </summary>
        /// <param name="filePath">
        /// The full path of the file to read.
        /// </param>
        private static byte[] ReadFileFromFileSystem(string filePath)
        {
            // Reads the whole file into one array sized from the stream length; the length is cast
            // to int, so it must fit in an int.
            byte[] byteArray;

            FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            try
            {
                int fileLength = (int)fileStream.Length;
                byteArray = new byte[fileLength];
                int count;
                int sum = 0;

                // Read may return fewer bytes than asked, so the loop keeps the running offset in
                // sum. A 10,000-byte file could arrive as 4096 + 4096 + 1808 bytes; once sum
                // equals the length the request is for 0 bytes, Read returns 0 and the loop ends.
                while ((count = fileStream.Read(byteArray, sum, fileLength - sum)) > 0)
                    sum += count;
            }
            finally
            {
                // The finally block closes the stream even when a read throws.
                fileStream.Close();
            }

            return byteArray;
        }

        /// <summary>
        /// Reads data from a file into an array of bytes.
        /// </summary>
        /// <param name="filePath">
        /// The full path of the file to read.
        /// </param>
        private static byte[] ReadFile(string filePath)
        {
            return SharePointOperations.ReadFileFromSharePoint("", filePath);
        }

        /// <summary>
        /// Opens its own SPSite from the current site collection URL, disposed by the using block,
        /// and treats the feature as active when it is present in that collection's feature list.
        /// Lookup errors are logged, and false is returned unless Common.THROW_ERR rethrows them.
        /// </summary>
        private bool isTemplatesFeatureActive()
        {
            // The website where the features are activated is that of the Site Collection.
            using (SPSite SiteCollection = new SPSite(SPContext.Current.Site.Url))
            {
                try
                {
                    // A fixed feature ID; the Features indexer yields null when that feature is
                    // not activated on the site collection.
                    Guid featureGuid = new Guid("d35114f8-542d-41b6-9c4c-b886d6a9766c");
                    SPFeature templatesFeature = SiteCollection.Features[featureGuid];
                    if (templatesFeature != null)
                    {
                        // Side effect: an active feature hides NewForm_Panel before returning.
                        NewForm_Panel.Visible = false; 
                        return true;
                    }
                }
                catch (Exception exp)
                {
                    Elnerex.SharePoint.ConnectSP.Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, exp);
                    if (Common.THROW_ERR) throw;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills ui_templates from the templates library in the site collection's root web: at most
        /// one stub map first, then up to 100 other .mmap files sorted by Title and then by file
        /// name. A missing or empty library, or any error, falls back to noTemplates.
        /// </summary>
        private void loadTemplates()
        {
            SPList templatesLibrary = null;
            ui_templates.CssClass = "uitemplates";
            ui_templates.CellPadding = 10;
            // The current flag is saved so the finally block can restore it whether the lookup
            // succeeds or throws.
            bool originalSPSecurityFlag = SPSecurity.CatchAccessDeniedException;
            try
            {
                // With the flag off, an access-denied error surfaces as an exception caught below,
                // instead of SharePoint taking over the response with its access-denied handling.
                SPSecurity.CatchAccessDeniedException = false;
                // TryGetList returns null when no list has this title, and the title is looked up
                // in the chosen language, so the library's title must match the localized
                // resource.
                templatesLibrary = SPContext.Current.Web.Site.RootWeb.Lists.TryGetList(Localization.GetResourceString("Templates_Library_Title", language));
            }
            catch (Exception exp)
            {
                Elnerex.SharePoint.ConnectSP.Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, exp);
                noTemplates();
                if (Common.THROW_ERR) throw;
                return;
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = originalSPSecurityFlag;
            }
            // Both no library and a library with no items lead to the no-templates layout.
            if (templatesLibrary == null || templatesLibrary.ItemCount == 0) { noTemplates(); return; }
            try
            {
                SPQuery qry = new SPQuery();
                SPListItemCollection lstTemplateCol;
                string blankFileName = Localization.GetResourceString("NewForm_StubFileName");
                string blankListItemID = "";
                string blankStr = "";
                // GetBlankMapName assigns both out parameters, so the localized stub name set
                // above is replaced by the name it supplies, and that is the name matched in the
                // query.
                SharePointOperations.GetBlankMapName(out blankStr, out blankFileName); // Morph the stub filename if it exists
                // CAML query for .mmap files whose file name contains the stub name; with RowLimit
                // 1, at most one stub is placed first in the list.
                qry.Query = "<Where><And><Contains><FieldRef Name='FileLeafRef' /><Value Type='Text'>" + blankFileName + "</Value></Contains><Eq><FieldRef Name='File_x0020_Type' /><Value Type='Text'>mmap</Value></Eq></And></Where>";
                qry.RowLimit = 1;
                lstTemplateCol = templatesLibrary.GetItems(qry);
                if (lstTemplateCol.Count > 0) // Pick up the first entry name without query
                {
                    SPListItem spListItemTemplate = lstTemplateCol[0];
                    string spListItemFileName = spListItemTemplate.Name;
                    // Keeps only the folder part of the item URL: a Url of Templates/Blank.mmap
                    // with a Name of Blank.mmap gives Templates/.
                    string spListItemURL = spListItemTemplate.Url.Substring(0, spListItemTemplate.Url.Length - spListItemFileName.Length);
                    // Drops the five characters of ".mmap", so Blank.mmap becomes Blank; this
                    // relies on the query having matched only mmap files.
                    spListItemFileName = spListItemFileName.Substring(0, (spListItemFileName.Length - 5));
                    addTemplateItem(spListItemURL, spListItemFileName);
                    // The stub's ID is remembered so the second query can leave it out.
                    blankListItemID = spListItemTemplate.ID.ToString();
                }

                // Pick up more .mmap entries
                qry = new SPQuery();
                qry.RowLimit = 100;
                // Leaves out the stub found above so it is not listed twice, keeps mmap files
                // only, sorts by Title and then file name, and returns at most 100 rows.
                qry.Query = "<Where><And><Neq><FieldRef Name='ID' /><Value Type='Text'>" + blankListItemID + "</Value></Neq><Eq><FieldRef Name='File_x0020_Type' /><Value Type='Text'>mmap</Value></Eq></And></Where><OrderBy><FieldRef Name='Title' Ascending='TRUE' /><FieldRef Name='FileLeafRef' Ascending='TRUE' /></OrderBy>";
                lstTemplateCol = templatesLibrary.GetItems(qry);
                foreach (SPListItem spListItemTemplate in lstTemplateCol)
                {
                    string spListItemFileName = spListItemTemplate.Name;
                    string spListItemURL = spListItemTemplate.Url.Substring(0, spListItemTemplate.Url.Length - spListItemFileName.Length);
                    spListItemFileName = spListItemFileName.Substring(0, (spListItemFileName.Length - 5));
                    addTemplateItem(spListItemURL, spListItemFileName);
                } // End spListItem loop

                // The first option, which is the stub when one was found, is selected by default.
                ui_templates.SelectedIndex = 0;
                ui_templates.DataBind();
                UseTemplateFlag = true; // Tell the html to unhide the controlled elements
            }
            catch (Exception)
            {
                // Any query or item error falls back to the no-templates layout before the
                // optional rethrow.
                noTemplates();
                if (Common.THROW_ERR) throw;
            }
            finally
            {
                templatesLibrary = null;
            }
      } // End Load Templates.

        /// <summary>
        /// Adds one radio option. Its Value is folder + name + ".mmap" (Templates/ + Blank gives
        /// Templates/Blank.mmap). Its Text is HTML holding the HTML-encoded name and, when a PNG
        /// with the same base name exists in the same folder, a preview image. It returns false
        /// after logging an error when the error is not rethrown.
        /// </summary>
        private bool addTemplateItem(string relativeUrl, string filenameRoot)
        {
            try
            {
                ListItem newItem = new ListItem();
                newItem.Value = (relativeUrl + filenameRoot + ".mmap"); 
                string listItemText = "";
                //project to display in selection list
                listItemText += "<span class='uitemplateItem'>";
                listItemText += "<span class='uitemplateLabel'>" + HttpUtility.HtmlEncode(filenameRoot) + "</span>";
                string imageRelative = SPContext.Current.Site.Url + "/" + relativeUrl + filenameRoot + ".png";
                // The preview is looked up through the root web using an absolute URL built from
                // the site URL, and the image tag is added only when that file exists.
                if (SPContext.Current.Site.RootWeb.GetFile(imageRelative).Exists)
                {
                    listItemText += string.Format("<br /><img src='{0}' class='uitemplateImage'/>", HttpUtility.HtmlAttributeEncode(imageRelative));
                }

                listItemText += "</span>";
                newItem.Text = listItemText;
                ui_templates.Items.Add(newItem);
                return true;
            }
            catch (Exception exp)
            {
                Elnerex.SharePoint.ConnectSP.Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, exp);
                if (Common.THROW_ERR) throw;
                return false;
            }
        }

        /// <summary>
        /// Switches the form to its no-templates state: clears UseTemplateFlag, replaces the
        /// description with the no-templates message and hides the templates heading.
        /// </summary>
        private void templatesNotActive()
        {
            UseTemplateFlag = false;
            NewForm_Description.Text = Localization.GetResourceString("NewForm_NoTemplates");
            NewForm_Templates.Visible = false;
        }

        /// <summary>
        /// Used when templates were expected but none could be loaded; it produces the same state
        /// as when the feature is inactive.
        /// </summary>
        private void noTemplates()
        {
            templatesNotActive();
        }
    }
}
