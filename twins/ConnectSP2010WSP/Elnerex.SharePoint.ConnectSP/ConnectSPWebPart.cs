/*
 * Hosts a SharePoint web part that embeds a SWF map viewer for a file named by the request or by
 * the DefaultMapUrl property. OnInit parses the query string into a dictionary and resolves the
 * SPFile. In edit mode it also runs a license check and the document library's checkout rules,
 * which set a redirect action, an error message and whether the client takes a WebDAV lock.
 * CreateChildControls registers the client scripts unless access is blocked. RenderContents reads
 * those fields and writes an error text, a redirect script, or a script template whose $NAME$
 * tokens embedMMViewerHTML fills in. The SPSite opened for DefaultMapUrl stays open through
 * rendering and is released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;


namespace Elnerex.SharePoint.ConnectSP
{
    /// <summary>
    /// Request state is built in OnInit and then read by CreateChildControls and RenderContents, so
    /// these fields hold meaning only within one request and in that order of calls.
    /// </summary>
    public class ConnectSPWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        private const string _ascxPath = @"~/_CONTROLTEMPLATES/Elnerex.SharePoint.ViewMap/ElnerexViewMapWebPart/ElnerexViewMapUserControl.ascx";
        /// <summary>
        /// Appended to the current web's URL in RenderContents to form the $SAVE_URL$ value handed
        /// to the player.
        /// </summary>
        private const string savePathUrl = "/_layouts/Elnerex/MapShareForm.aspx";
        /// <summary>
        /// Serves two roles: as a virtual path mapped to disk for the trial XML, and as the base of
        /// the URL built by buildDefaultMapURL.
        /// </summary>
        private const string cSWFLocation = "/_layouts/Elnerex/swf/";
        private const string cDefaultMapFile = "DefaultMap";
        private const string cFreeTrialFile = "FreeTrial.xml";
        private const string cVisible = "Visible";
        private const string cURL = "URL";
        private const string cTrue = "true";

        /// <summary>
        /// Null or empty means no default map, and OnInit then leaves file null.
        /// </summary>
        private string _defaultMapUrl = null;

        #region properties

        [LocalizedWebDisplayName("WebPart_Version"), LocalizedCategory("ConnectSP_Player_Properties"),
        Personalizable(PersonalizationScope.Shared), WebBrowsable(true), LocalizedWebDescription("WebPart_Version_Description")]
        public string Version
        {
            get
            {
                // The version comes from the file version resource of the assembly containing this
                // code, found through its Location, and is re-read on each get.
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                System.Diagnostics.FileVersionInfo fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
                return fileVersion.ProductVersion;

            }
            // Assigned values are discarded, so a stored shared personalization value never
            // replaces the assembly's product version.
            set { }
        }

        /// <summary>
        /// OnInit opens this absolute URL only when the request has no mindMapUrl value, so the
        /// query string takes precedence over the property.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared), LocalizedWebDisplayName("MindMap_Url"), WebBrowsable(true), LocalizedWebDescription("MindMap_Url_Description"), LocalizedCategory("ConnectSP_Player_Properties")]
        public string DefaultMapUrl
        {
            get { return _defaultMapUrl; }

            set { _defaultMapUrl = value; }
        }

        ///the original page title
        private string _pageTitle = "halla";

        /// <summary>
        /// Get or Set page title
        /// </summary>
        public string PageTitle
        {
            // OnInit overwrites the initial value whenever the requested file exists: it uses the
            // file's Title, or its Name when the title is empty.
            get { return _pageTitle; }

            set { _pageTitle = value; }
        }


        /// <summary>
        /// Resolved once per instance by the field initializer, then written into every template
        /// through $SEARCH_TOPIC_TITLE$.
        /// </summary>
        private string SearchTopicTitle = Localization.GetResourceString("SearchTopicTitle");

        #endregion properties

        /// <summary>
        /// Constructor
        /// </summary>
        public ConnectSPWebPart()
        {
        }

        /// <summary>
        /// Property for whether to display the free trial link to see if the server is currently licensed. 
        /// This is defered until needed because a smallish security hole is opened.  
        /// However, the savings in the common cases is worth it.
        /// </summary>
        private bool _showFreeTrial = true;
        /// <summary>
        /// Starts true and changes only when resolveFreeTrial finds a Visible element;
        /// embedMMViewerHTML writes it into the script as the text true or false.
        /// </summary>
        public bool ShowFreeTrial
        {
            get { return _showFreeTrial; }
        }

        /// <summary>
        /// The URL to use when the customer clicks on a "Try Elnerex" button.
        /// </summary>
        private string _showFreeTrialURL = @"http://www.vendor.example/MMWinTrial/en";
        /// <summary>
        /// Keeps its built-in default unless FreeTrial.xml supplies a URL element.
        /// </summary>
        public string ShowFreeTrialURL
        {
            get { return _showFreeTrialURL; }
        }

        /// <summary>
        /// Filled by the license and checkout checks in OnInit; empty means nothing to show.
        /// RenderContents escapes it before placing it inside a script string.
        /// </summary>
        private string checkOutErrorMessage = string.Empty;
        /// <summary>
        /// Continue renders the viewer, ReOpenAsReadOnly redirects to a read-only view, and
        /// BlockAccess sends the user back. A non-Continue result from licensing skips the checkout
        /// checks, and each checkout branch that changes it returns at once.
        /// </summary>
        private RedirectAction reDirectAction = RedirectAction.Continue;

        /// <summary>
        /// Every entry is lowercase and pass lowercases the URL's extension, so matching ignores
        /// case.
        /// </summary>
        private static readonly List<string> _extensions = new List<string> { ".mmap", ".xmmap", ".mmat", ".xmmat", ".mmas", ".xmmas", ".xml" };

        /// <summary>
        /// Filled in OnInit and read again in RenderContents, including for the read-only redirect.
        /// </summary>
        private Dictionary<string, string> parsedQueryStringDict = new Dictionary<string, string>();
        /// <summary>
        /// Selects EMBED_MMVIEWER_HTML_WITH_LOCK over the plain viewer template.
        /// </summary>
        private bool lockFile = false;
        /// <summary>
        /// Null tells RenderContents and CreateChildControls that no map was resolved.
        /// </summary>
        private SPFile file;
        /// <summary>
        /// Owned by this web part only when created for DefaultMapUrl; Dispose releases it.
        /// </summary>
        private SPSite defaultUrlSite;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Only user agents containing MSIE 8.0; receive the header, which asks that browser
            // for IE8 standards mode instead of a compatibility mode.
            if (this.Page.Request.UserAgent.IndexOf("MSIE 8.0;") >= 0)
            {
                this.Page.Response.AppendHeader("X-UA-Compatible", "IE=8");
            }
            #region query string
            // Values come back already URL-decoded, and a key repeated in the query string yields
            // its values joined by commas.
            foreach (string queryStrKey in this.Page.Request.QueryString.Keys)
            {
                // A value with no name shows up as a null key and is skipped.
                if (!string.IsNullOrEmpty(queryStrKey))
                {
                    // Keys such as amp;Source, produced when an encoded ampersand gets split
                    // again, are stored under the bare name Source. If both Source and amp;Source
                    // arrive, Add throws for the duplicate key. Values are trimmed.
                    parsedQueryStringDict.Add(queryStrKey.Replace("amp;", string.Empty), this.Page.Request.QueryString[queryStrKey].Trim());
                }
            }
            #endregion

            #region The DefaultMapUrl web part property overrides the current web site's MindMap.
            //
            // The MindMap URL is handed off from the command of the ribbon
            //
            if (!parsedQueryStringDict.ContainsKey("mindMapUrl"))
            {
                // With neither a mindMapUrl nor this property, file stays null and RenderContents
                // writes the no-map message.
                if (!string.IsNullOrEmpty(this.DefaultMapUrl))
                {
                    //Normally we'd get access to the file through the current context, but this is a special case where we're retrieving a mind map that's not part of this site.
                    //Thus, it'll be way more complicated.
                    try
                    {
                        // the file is read until the page unloads: its site is disposed with the web part
                        defaultUrlSite = new SPSite(this.DefaultMapUrl);
                        // The same absolute URL locates the site collection, then the web it
                        // points into, then the file within that web.
                        file = defaultUrlSite.OpenWeb().GetFile(this.DefaultMapUrl);
                    }
                    catch (Exception ex)
                    {
                        // On failure file is normally still null, so the page shows a message
                        // instead of failing, unless Common.THROW_ERR rethrows.
                        EventProvider.WriteError("Map '{0}' cannot be opened by {1}. Details below.\r\n{2}".Replace("{0}", DefaultMapUrl).Replace("{1}", ex.ToString()), LogMessages.MAP_OPEN_ERROR_EVENTID);
                        Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);

                        if (Common.THROW_ERR)
                        {
                            throw;   // Do you want the end user to see the error? If so, throw.
                        }
                    }
                }
            }
            else
            {
                // Harvest the URL from Mind Map URL query string, because it over writes the default one
                if (parsedQueryStringDict.ContainsKey("ItemId") && parsedQueryStringDict.ContainsKey("ListId"))
                {
                    // When both ItemId and ListId are present, the list item replaces any given
                    // mindMapUrl. Int32.Parse and the Guid constructor throw on malformed values.
                    int mapId = Int32.Parse(parsedQueryStringDict["ItemId"]);
                    Guid listId = new Guid(parsedQueryStringDict["ListId"]);
                    // Example: web ServerRelativeUrl /sites/a and item Url Docs/Plan.mmap combine
                    // to /sites/a/Docs/Plan.mmap.
                    string itemUrl = SPUrlUtility.CombineUrl(SPContext.Current.Web.ServerRelativeUrl, SPContext.Current.Web.Lists[listId].GetItemById(mapId).Url);
                    parsedQueryStringDict.Remove("mindMapUrl");
                    // Stored escaped, like a raw query value, so the unescape below and the
                    // read-only redirect handle both sources the same way.
                    parsedQueryStringDict.Add("mindMapUrl", Uri.EscapeDataString(itemUrl));
                }

                // Infer the file info from the url in the query string.
                String unescapedUrl = Uri.UnescapeDataString(parsedQueryStringDict["mindMapUrl"]);
                // GetFile returns an SPFile even for a path with no file; Exists tells which case
                // applies.
                file = SPContext.Current.Web.GetFile(unescapedUrl);

                // A missing file skips every check, and RenderContents writes the cannot-load
                // message.
                if (file.Exists == true)
                {
                    // obtain the title and use it even if the map failed to be applied
                    PageTitle = file.Title;
                    if (string.IsNullOrEmpty(file.Title))
                    {
                        PageTitle = file.Name;
                    }

                    // Here Mode is matched case-insensitively; only in edit mode do the license
                    // and checkout rules run.
                    if (this.parsedQueryStringDict.ContainsKey("Mode") && ((string)parsedQueryStringDict["Mode"]).ToLower() == "edit")
                    {
                        //Check ConnectSPLicense to see if the user is trying to be sneaky
                        try
                        {
                            // A failed check surfaces as an SPException whose ErrorCode chooses
                            // the message and redirect below.
                            ConnectSPLicense.ApplyLicense(SPContext.Current.Web.CurrentUser, SPContext.Current.Site);
                        }
                        catch (SPException spe)
                        {
                            checkOutErrorMessage = spe.Message;
                            bool showMessageLicenseNotFound = true;
                            bool showMessageLicenseInvalid = true;

                            // The two flags decide whether a license message may be shown at all.
                            ConnectSPLicense.GetUserMessageFlags(out showMessageLicenseNotFound, out showMessageLicenseInvalid);

                            // Code 1 keeps its message only when the invalid-license flag is set.
                            // Any other code keeps it only when the not-found flag is set, and
                            // code 4 is always cleared. Example: code 4 with the not-found flag
                            // true fails the first two tests and is cleared by the third.
                            if (spe.ErrorCode.Equals(1) && (showMessageLicenseInvalid == false))
                            {
                                checkOutErrorMessage = string.Empty;
                            }

                            else if (!spe.ErrorCode.Equals(1) && (showMessageLicenseNotFound == false))
                            {
                                checkOutErrorMessage = string.Empty;
                            }

                            else if (spe.ErrorCode.Equals(4))
                            {
                                checkOutErrorMessage = string.Empty;
                            }

                            reDirectAction = RedirectAction.Continue;

                            // Codes 1, 4 and 5 reopen the map read-only. Every other code stays
                            // Continue, so the viewer still loads and shows any kept message
                            // through ErrorMessage.
                            if (spe.ErrorCode.Equals(1) || spe.ErrorCode.Equals(4) || spe.ErrorCode.Equals(5))
                            {
                                reDirectAction = RedirectAction.ReOpenAsReadOnly;
                            }


                            if (Common.THROW_ERR)
                            {
                                throw;  // Do you want the end user to see the error? If so, throw.
                            }
                        }
                        catch (System.Threading.ThreadAbortException thrdAbExcp)
                        {
                            // Logged with the same message as other failures, but under its own
                            // catch so THROW_ERR alone decides whether it continues to propagate.
                            EventProvider.WriteError("Thread abort exception: " + "Map '{0}' cannot be opened by {1}. Details below.\r\n{2}".Replace("{0}", DefaultMapUrl).Replace("{1}", thrdAbExcp.ToString()), 50004);
                            Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, thrdAbExcp);
                            if (Common.THROW_ERR)
                            {
                                throw;   // Do you want the end user to see the error? If so, throw.
                            }
                        }
                        catch (Exception ex)
                        {
                            EventProvider.WriteError("Map '{0}' cannot be opened by {1}. Details below.\r\n{2}".Replace("{0}", DefaultMapUrl).Replace("{1}", ex.ToString()), 50004);
                            Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                            if (Common.THROW_ERR)
                            {
                                throw;   // Do you want the end user to see the error? If so, throw.
                            }
                        }

                        // Checkout rules apply only when licensing left the action at Continue.
                        if (reDirectAction == RedirectAction.Continue)
                        {
                            // Files outside a document library skip all checkout checks and leave
                            // lockFile false.
                            SPDocumentLibrary docLibrary = file.Item.ParentList is SPDocumentLibrary ? (SPDocumentLibrary)file.Item.ParentList : null;

                            if (docLibrary != null)
                            {
                                // 
                                // Document library acts differently according to it's ForceCheckout property.
                                //
                                if (file.CheckOutStatus == SPFile.SPCheckOutStatus.Offline || file.CheckOutStatus == SPFile.SPCheckOutStatus.ShortTerm)
                                {

                                    // A checkout counts as another user's only when both the SID
                                    // and the user token differ. A checkout by the current user
                                    // passes through with no lock and no message.
                                    if (!SPContext.Current.Web.CurrentUser.Sid.Equals(file.CheckedOutBy.Sid) && !SPContext.Current.Web.CurrentUser.UserToken.CompareUser(file.CheckedOutBy.UserToken))
                                    {
                                        checkOutErrorMessage = Localization.GetResourceString("Message_Popup_CheckedOutByOtherUser");
                                        reDirectAction = RedirectAction.BlockAccess;
                                        return;
                                    }
                                }
                                else if (file.CheckOutStatus == SPFile.SPCheckOutStatus.Online)
                                {
                                    // An online checkout by someone else sends the user to a
                                    // read-only view, with a message naming the file and the
                                    // holder.
                                    if (!SPContext.Current.Web.CurrentUser.Sid.Equals(file.CheckedOutBy.Sid) && !SPContext.Current.Web.CurrentUser.UserToken.CompareUser(file.CheckedOutBy.UserToken))
                                    {
                                        checkOutErrorMessage = string.Format(Localization.GetResourceString("Message_Popup_LockedForEditingByOtherUser"), file.Name, file.CheckedOutBy.Name);
                                        reDirectAction = RedirectAction.ReOpenAsReadOnly;
                                        return;
                                    }
                                }
                                else if (docLibrary.ForceCheckout)
                                {
                                    // In a library that forces checkout, an unchecked-out file
                                    // blocks editing until the user checks it out.
                                    if (file.CheckedOutBy == null)
                                    {
                                        checkOutErrorMessage = Localization.GetResourceString("Message_Popup_CheckOutFirst");
                                        reDirectAction = RedirectAction.BlockAccess;
                                        return;
                                    }
                                }
                                else
                                {
                                    // Only a file with no checkout in a library that doesn't force
                                    // checkout gets a client-side WebDAV lock.
                                    lockFile = true;
                                }
                            }
                        }
                    }
                }

            }
            #endregion  //DefaultMapUrl
        }

        public override void Dispose()
        {
            // Only the site opened for DefaultMapUrl is owned here; objects from SPContext are
            // left to SharePoint.
            if (defaultUrlSite != null)
            {
                defaultUrlSite.Dispose();
            }
            base.Dispose();
        }

        #region WebPart overrides

        protected override void CreateChildControls()
        {
            // No scripts are registered for BlockAccess or a null file, since RenderContents then
            // writes only a redirect or a message.
            if (reDirectAction != RedirectAction.BlockAccess && file != null)
            {
                // Each include key is registered once per page, so a second instance of this web
                // part adds no duplicate script tags.
                this.Page.ClientScript.RegisterClientScriptInclude("jquery.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/lib/jQuery/js/jquery.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("jquery-ui.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/lib/jQuery/js/jquery-ui.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("jquery-ui-i18n.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/lib/jQuery/js/jquery-ui-i18n.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("jquery.jstree.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/lib/jsTree/jquery.jstree.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("json2.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/lib/json2.js"));
                // The stylesheet is added as a child control, so SharePoint emits its link along
                // with the page's other CSS registrations.
                this.Controls.Add(new CssRegistration { Name = "/_layouts/Elnerex/lib/jQuery/css/theme/jquery-ui.css" });

                // Injection for script
                this.Page.ClientScript.RegisterClientScriptInclude("api.js", base.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/swf/ext/api.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("mmwAPI.js", base.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/swf/mmwAPI.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("mmwKeyHandling.js", base.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/swf/mmwKeyHandling.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("mmwUtilities.js", base.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/swf/mmwUtilities.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("swfmacmousewheel.js", SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/swf/swfmacmousewheel.js");
                this.Page.ClientScript.RegisterClientScriptInclude("swfobject.js", base.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/swf/swfobject.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("version.js", base.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/swf/version.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("automation.js", base.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/swf/test/automation.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("mmwWebPartUtilities.js", base.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/swf/mmwWebPartUtilities.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("ITHitWebDAVClient.js", base.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/lib/WebDav/ITHitWebDAVClient.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("splCommon.js", base.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/splCommon.js"));
                this.Page.ClientScript.RegisterClientScriptInclude("spLinker.js", base.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/spLinker.js"));
            }
        }

        /// <summary>
        /// Loads the free trial link and the URL.. 
        /// This is lazy because a smallish security hole is opened.  
        /// However, the savings in the common cases is worth it.
        /// </summary>
        private void resolveFreeTrial()
        {
            try
            {
                // The virtual path under cSWFLocation is mapped to a physical file on the
                // front-end server.
                string path = Context.Request.MapPath(cSWFLocation + cFreeTrialFile);
                XmlDocument xdoc = new XmlDocument();
                // With no resolver, external DTDs and entities named in the file are not fetched.
                xdoc.XmlResolver = null;
                xdoc.Load(path);
                XmlElement elementVisible = (XmlElement)xdoc.DocumentElement[cVisible];
                XmlElement elementFreeTrialURL = (XmlElement)xdoc.DocumentElement[cURL];
                if (elementVisible != null)
                {
                    // Visible is compared case-insensitively with true, so TRUE shows the link and
                    // any other text hides it; a missing element keeps the current value.
                    this._showFreeTrial = (elementVisible.InnerText.ToLowerInvariant() == cTrue);
                }
                if (elementFreeTrialURL != null)
                {
                    this._showFreeTrialURL = elementFreeTrialURL.InnerText;
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing file, keeps the current values unless THROW_ERR
                // rethrows.
                Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                if (Common.THROW_ERR)
                {
                    throw;   // Do you want the end user to see the error? If so, throw.
                }
            }

        }

        /// <summary>
        /// Rendering for this WebPart
        /// </summary>
        /// <param name="writer">HTML Writer which is used to write down this WebPart</param>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            // Null is tested before Exists, so a missing DefaultMapUrl and a failed open show
            // different messages.
            if (file == null)
            {
                writer.Write(Localization.GetResourceString("WebPart_Error_NoMapSpecified"));
            }
            else if (!file.Exists)
            {
                writer.Write(Localization.GetResourceString("WebPart_Error_CannotLoadMap"));
            }
            else
            {
                if (RedirectAction.Continue == this.reDirectAction)
                {
                    // Runs on every render before embedMMViewerHTML reads ShowFreeTrial and the
                    // trial URL.
                    this.resolveFreeTrial();

                    // An unset Width or Height becomes 100%.
                    string width = (base.Width.Length == 0 ? "100%" : base.Width);
                    string height = (base.Height.Length == 0 ? "100%" : base.Height);
                    string swfURL = (Microsoft.SharePoint.SPContext.Current.Web.Url + "/_layouts/Elnerex/swf/MindManager.swf");
                    string popupURL = (Microsoft.SharePoint.SPContext.Current.Web.Url + "/_layouts/Elnerex/swf/MindManagerViewerPopup.html");
                    string language = Localization.GetLanguageGeneral();
                    string mapURL = string.Empty;
                    string playerMode = "false";
                    string readOnly = "false";
                    string documentLibrarySourceURL = string.Empty;
                    string sFocusTopicID = string.Empty;
                    // Define the MindMap URL to open

                    if (!parsedQueryStringDict.ContainsKey("mindMapUrl"))
                    {
                        // From File/Mindmanager/Open map window
                        if (_defaultMapUrl == null)
                            mapURL = Microsoft.SharePoint.SPContext.Current.Web.Url + "/_layouts/Elnerex/swf/blank.mmap";
                        else
                            mapURL = _defaultMapUrl;
                    }
                    else
                    {
                        // Any mindMapUrl request sets this flag, whatever the Mode.
                        playerMode = "true"; // edit mode for this web page
                        mapURL = Microsoft.SharePoint.SPContext.Current.Web.Url + "/" + file.Url;
                        documentLibrarySourceURL = parsedQueryStringDict.ContainsKey("Source") ? parsedQueryStringDict["Source"] : string.Empty;

                        // Only the exact value Edit keeps the map writable; other casings, other
                        // values or no Mode set read-only.
                        if (parsedQueryStringDict.ContainsKey("Mode"))
                        {
                            if (parsedQueryStringDict["Mode"] == "Edit")
                            {
                                readOnly = "false";
                            }
                            else
                            {
                                readOnly = cTrue;
                            }
                        }
                        else
                        {
                            readOnly = cTrue;
                        }
                    }

                    // Escaped here once, before it is inserted into a double-quoted script string.
                    checkOutErrorMessage = Common.EscapeString(checkOutErrorMessage);

                    string saveUrl = Microsoft.SharePoint.SPContext.Current.Web.Url + savePathUrl; // This saveUrl is just from ViewMapWP.ascx path.
                    // topicId is optional; without it $FOCUS_TOPIC_ID$ becomes empty.
                    if (parsedQueryStringDict.ContainsKey("topicId") == true)
                    {
                        sFocusTopicID = parsedQueryStringDict["topicId"];
                    }

                    string viewMapScript = embedMMViewerHTML(swfURL, popupURL, width, height, language, mapURL, playerMode, readOnly, documentLibrarySourceURL, saveUrl, sFocusTopicID);
                    if (string.IsNullOrEmpty(checkOutErrorMessage))
                    {
                        writer.Write(viewMapScript);
                    }
                    else
                    {
                        // A non-empty message is exposed as a global ErrorMessage variable written
                        // ahead of the viewer markup.
                        writer.Write(@"<script lang='javascript'>var ErrorMessage = """ + checkOutErrorMessage + @"""; </script>" + viewMapScript);
                    }
                }
                else if (RedirectAction.ReOpenAsReadOnly == this.reDirectAction)
                {
                    // parsedQueryStringDict should contain mindMapUrl (Source may be missing). Otherwise, an exception has been thrown already.
                    String sourceUrl = parsedQueryStringDict.ContainsKey("Source") ? parsedQueryStringDict["Source"] : String.Empty;
                    // For ItemId requests this value is already escaped, so UrlEncode below
                    // encodes it twice. The next request's one decode then yields the escaped
                    // form, which OnInit unescapes.
                    String mindMapUrl = parsedQueryStringDict["mindMapUrl"];

                    writer.Write(@"<script lang='javascript'>");
                    if (!string.IsNullOrEmpty(this.checkOutErrorMessage))
                    {
                        writer.Write(@"alert(""" + Common.EscapeString(this.checkOutErrorMessage) + @"""); ");
                    }
                    // The redirect carries no Mode, so the next request skips the edit checks and
                    // renders with readOnly set to true.
                    writer.Write(@"location.href =""" + Microsoft.SharePoint.SPContext.Current.Web.Url + SPEncode.HtmlEncode(this.Page.Request.Url.AbsolutePath) + @"?mindMapUrl=" + HttpUtility.UrlEncode(mindMapUrl) + @"&Source=" + HttpUtility.UrlEncode(sourceUrl) + @""";</script>");
                }
                else if (RedirectAction.BlockAccess == this.reDirectAction)
                {
                    // Falls back to the current web's URL when no Source was given.
                    String sourceUrl = parsedQueryStringDict.ContainsKey("Source") ? parsedQueryStringDict["Source"] : Microsoft.SharePoint.SPContext.Current.Web.Url;
                    writer.Write(@"<script lang='javascript'>");
                    if (!string.IsNullOrEmpty(this.checkOutErrorMessage))
                    {
                        writer.Write(@"alert(""" + Common.EscapeString(this.checkOutErrorMessage) + @""");");
                    }
                    writer.Write(@"location.href ='" + Common.EscapeString(sourceUrl) + @"';</script>");
                }
            }
        }

        /// <summary>
        /// Checks whether the url points to a file with a supported mind map extension.
        /// </summary>
        /// <param name="url">url string of a mind map</param>
        /// <returns>True if the extension is supported.</returns>
        private Boolean pass(String url)
        {
            // Example: Docs/Plan.MMAP gives .mmap and matches; a URL with no extension gives an
            // empty string and matches nothing.
            return _extensions.FindAll(delegate(String s)
            {
                return s.Equals(Path.GetExtension(url).ToLowerInvariant());
            }).Count > 0;
        }

        /// <summary>
        /// Build the default map url with different supported languages concerned.
        /// </summary>
        /// <returns>The full url of the mind map to be shown.</returns>
        private String buildDefaultMapURL()
        {
            // Example: with US English this yields cSWFLocation + DefaultMap.xml; any other code
            // xx yields cSWFLocation + DefaultMap.xx.xml.
            String defaultMapURL = cSWFLocation + cDefaultMapFile;
            String languageCode = Localization.GetLanguageSpecific();
            // The default map is assumed to exist for each language other than US English.
            if (languageCode != Localization.cEnglishUS)
            {
                defaultMapURL = defaultMapURL + "." + languageCode;
            }
            defaultMapURL += ".xml";
            return (defaultMapURL);
        }

        private String embedMMViewerHTML(String swfURL, String popupURL, String width, String height, String language, String mapURL, String playerMode, String readOnly, String documentLibrarySourceURL, String saveUrl, String sFocusTopicID)
        {
            StringBuilder html;
            if (mapURL == null || mapURL.Length == 0)
            {
                mapURL = buildDefaultMapURL();
                // An empty map URL falls back to the language-specific default map but keeps the
                // normal viewer template.
                html = new StringBuilder(lockFile ? EMBED_MMVIEWER_HTML_WITH_LOCK : EMBED_MMVIEWER_HTML);
            }
            else if (pass(mapURL))
            {
                html = new StringBuilder(lockFile ? EMBED_MMVIEWER_HTML_WITH_LOCK : EMBED_MMVIEWER_HTML);
            }
            else
            {
                // An unsupported extension also falls back to the default map. Site administrators
                // get EMBED_ERROR_HTML with an alert, while other users see the default map with
                // no alert.
                mapURL = buildDefaultMapURL();
                if (SPContext.Current.Web.CurrentUser.IsSiteAdmin)
                {
                    html = new StringBuilder(EMBED_ERROR_HTML);
                }
                else
                {
                    html = new StringBuilder(lockFile ? EMBED_MMVIEWER_HTML_WITH_LOCK : EMBED_MMVIEWER_HTML);
                }
            }
            String message = Localization.GetResourceString("Message_NoMindMapUrl");
            String message2 = Localization.GetResourceString("Message_NeedAdobePlayer");
            String invalidUrlMessage = Localization.GetResourceString("Message_InvalidMindMapUrl");
            // StringBuilder.Replace swaps every occurrence of a token. Tokens absent from the
            // chosen template are ignored, so one list serves all three templates.
            html.Replace(_SWF_URL, swfURL);
            html.Replace(_POPUP_URL, popupURL);
            html.Replace(_WIDTH, width);
            html.Replace(_HEIGHT, height);
            html.Replace(_LANGUAGE, language);
            html.Replace(_MAP_URL, mapURL);
            html.Replace(_SHOW_FREE_TRIAL, this.ShowFreeTrial ? cTrue : "false");
            html.Replace(_SHOW_FREE_TRIAL_URL, this._showFreeTrialURL);
            html.Replace(_ERROR_MESSAGE, message);
            html.Replace(_REQUIRES_FLASH_10_, message2);
            html.Replace(_ALERT_MESSAGE_, invalidUrlMessage);
            html.Replace(_EDITABLE_PLAYER_MODE, playerMode);
            html.Replace(_MAP_READ_ONLY, readOnly);
            // Source and topicId come from the query string and are escaped before landing inside
            // script strings.
            html.Replace(_SOURCE_URL, Common.EscapeString(documentLibrarySourceURL));
            html.Replace(_SAVE_URL, saveUrl);
            // Common.GetServiceUrl supplies the value of the taskSvcUrl script variable.
            html.Replace(_TASK_SVC_URL, Common.GetServiceUrl());
            html.Replace(_FOCUS_TOPIC_ID, Common.EscapeString(sFocusTopicID));
            html.Replace(_SEARCH_TOPIC_TITLE, this.SearchTopicTitle);
            return html.ToString();
        }
        #endregion WebPart overrides

        // The viewer's height and width must be 100%, otherwise content may not be fully displayed, specific in IE7, Add this kind of element to out put html to make the flash 100%
        private const string _version = "2.0.101.0";
        /// <summary>
        /// The script defines LoadConnectSPWebPart and pushes it onto _spBodyOnLoadFunctionNames,
        /// so SharePoint calls it after the page body loads.
        /// </summary>
        private const String EMBED_MMVIEWER_HTML =
        "\r\n        <!-- 'the 'flashcontent' div is replaced with the appropriate object embed html by swfobject.  If it fails, the div text below is displayed-->\r\n        <div id=\"flashcontent\" style=\"width:100%;height:100%;background:#ccccff\">$REQUIRES_FLASH_10$</div>\r\n        \r\n        <script  type=\"text/javascript\">\r\n            var taskSvcUrl = \"$TASK_SVC_URL$\";\r\n            var focusTopicID = \"$FOCUS_TOPIC_ID$\";\r\n            var focusTopicID = \"$FOCUS_TOPIC_ID$\"; \r\n            var searchTopicTitle = \"$SEARCH_TOPIC_TITLE$\";    \r\n            function LoadConnectSPWebPart(){\r\n                mindManagerWebPart.launchPlayer(\"$SWF_URL$\", \"100%\", \"100%\", \"$LANGUAGE$\", \"$MAP_URL$\", \"$SHOW_FREE_TRIAL$\", \"$SHOW_FREE_TRIAL_URL$\", \"$EDITABLE_PLAYER_MODE$\", \"$MAP_READ_ONLY$\", \"$SOURCE_URL$\", \"$SAVE_URL$\" );   \r\n            }\r\n            _spBodyOnLoadFunctionNames.push('LoadConnectSPWebPart');   \r\n        </script><div id=\"sitesDialog\"></div>";

        /// <summary>
        /// Adds an exclusive WebDAV lock on the map URL, released on unload and renewed every
        /// 180000 ms (three minutes) with the same 15 * 60 value used when locking.
        /// </summary>
        private const String EMBED_MMVIEWER_HTML_WITH_LOCK =
        "\r\n        <!-- 'the 'flashcontent' div is replaced with the appropriate object embed html by swfobject.  If it fails, the div text below is displayed-->\r\n        <div id=\"flashcontent\" style=\"width:100%;height:100%;background:#ccccff\">$REQUIRES_FLASH_10$</div>\r\n        \r\n        <script type=\"text/javascript\">\r\n            var oNS = ITHit.WebDAV.Client;\r\n            var session = new oNS.WebDavSession();\r\n            var item = session.OpenResource(\"$MAP_URL$\");\r\n            var lockInfo = item.Lock(oNS.LockScope.Exclusive, false, \"me\", 15 * 60);\r\n\r\n            window.onunload = function() { return item.Unlock(); };\r\n            var taskSvcUrl = \"$TASK_SVC_URL$\";\r\n            var focusTopicID = \"$FOCUS_TOPIC_ID$\";\r\n            var searchTopicTitle = \"$SEARCH_TOPIC_TITLE$\";  \r\n            function LoadConnectSPWebPart(){\r\n                mindManagerWebPart.launchPlayer(\"$SWF_URL$\", \"100%\", \"100%\", \"$LANGUAGE$\", \"$MAP_URL$\", \"$SHOW_FREE_TRIAL$\", \"$SHOW_FREE_TRIAL_URL$\", \"$EDITABLE_PLAYER_MODE$\", \"$MAP_READ_ONLY$\", \"$SOURCE_URL$\", \"$SAVE_URL$\" );\r\n            }\r\n            _spBodyOnLoadFunctionNames.push('LoadConnectSPWebPart');   \r\n\r\n            function refreshLock()\r\n            {\r\n                item.RefreshLock(lockInfo.LockToken.LockToken, 15 * 60)\r\n                setTimeout(refreshLock, 180000);\r\n            }\r\n            setTimeout(refreshLock, 180000);\r\n\r\n        </script><div id=\"sitesDialog\"></div>";

        /// <summary>
        /// Used for site administrators when the map URL has an unsupported extension: it loads the
        /// default map, passes $POPUP_URL$ as the player's second argument and raises an alert with
        /// the invalid-URL message.
        /// </summary>
        private const String EMBED_ERROR_HTML =
        "\r\n                <div style=\"vertical-align: baseline;  \r\n\t                font-family: inherit;  \r\n\t                font-style: inherit;  \r\n\t                font-size: 100%;  \r\n\t                border: none;  \r\n\t                height: 58px;\r\n\t                width: 100%;\r\n\t                padding: 0; \t                 \r\n\t                margin: 1,1,1,1;\r\n\t                background-image: url(/_layouts/Elnerex/images/bgViewer.jpg);\r\n\t                background-repeat: repeat-x;\">\r\n                <img src=\"/_layouts/Elnerex/images/logoViewer.gif\" width=\"268\" height=\"58\" border=\"0\" />\r\n                </div>\r\n                <!-- 'the 'flashcontent' div is replaced with the appropriate object embed html by swfobject.  If it fails, the div text below is displayed-->\r\n                <div id=\"flashcontent\">$REQUIRES_FLASH_10$</div>\r\n\r\n                <script  type=\"text/javascript\">\r\n                    var searchTopicTitle = \"$SEARCH_TOPIC_TITLE$\"; \r\n                    function LoadConnectSPWebPart(){\r\n                        mindManagerWebPart.launchPlayer(\"$SWF_URL$\", \"$POPUP_URL$\", \"100%\", \"100%\", \"$LANGUAGE$\", \"$MAP_URL$\", \"$SHOW_FREE_TRIAL$\", \"$SHOW_FREE_TRIAL_URL$\", \"\", \"$SAVE_URL$\");                    \r\n                    }\r\n                    _spBodyOnLoadFunctionNames.push('LoadConnectSPWebPart');   \r\n\r\n                    window.alert(\"$ALERT_MESSAGE$\");\r\n                </script>";

        //
        // Content injection handlers from the control.
        //
        private const String _SWF_URL = "$SWF_URL$";
        /// <summary>
        /// Each token must match its template text exactly, since replacement is a literal string
        /// match.
        /// </summary>
        private const String _POPUP_URL = "$POPUP_URL$";
        private const String _DIV_ID = "$DIV_ID$";
        private const String _WIDTH = "$WIDTH$";
        private const String _HEIGHT = "$HEIGHT$";
        private const String _LANGUAGE = "$LANGUAGE$";
        private const String _MAP_URL = "$MAP_URL$";
        private const String _SHOW_FREE_TRIAL = "$SHOW_FREE_TRIAL$";
        private const String BLANK_MAP = "blank.mmap";
        private const String _SHOW_FREE_TRIAL_URL = "$SHOW_FREE_TRIAL_URL$";
        private const String _ERROR_MESSAGE = "$ERROR_MESSAGE$";
        private const String _REQUIRES_FLASH_10_ = "$REQUIRES_FLASH_10$";
        private const String _ALERT_MESSAGE_ = "$ALERT_MESSAGE$";
        private const String _EDITABLE_PLAYER_MODE = "$EDITABLE_PLAYER_MODE$";
        private const String _MAP_READ_ONLY = "$MAP_READ_ONLY$";
        private const String _SOURCE_URL = "$SOURCE_URL$";
        private const String _SAVE_URL = "$SAVE_URL$";
        private const String _TASK_SVC_URL = "$TASK_SVC_URL$";
        private const String _FOCUS_TOPIC_ID = "$FOCUS_TOPIC_ID$";
        private const String _SEARCH_TOPIC_TITLE = "$SEARCH_TOPIC_TITLE$";
    }
}
