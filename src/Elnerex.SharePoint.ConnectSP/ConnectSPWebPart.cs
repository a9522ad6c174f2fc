/*
 * Embeds a Flash map player in a SharePoint web part for a document named in the query string
 * (mindMapUrl, or ItemId plus ListId) or in the shared DefaultMapUrl property. OnInit parses the
 * query string into parsedQueryStringDict and resolves the file; in edit mode it applies the
 * license and checks checkout and lock state, recording the outcome in reDirectAction,
 * checkOutErrorMessage, lockFile and CompatibilityLevel. CreateChildControls registers the script
 * and style includes unless access is blocked. RenderContents reads that state: it writes an HTML
 * and script template filled in by embedMMViewerHTML, or a script that alerts and redirects either
 * to a read-only view or back to the source URL. ASP.NET runs OnInit before CreateChildControls
 * and RenderContents, so the state is set before it is read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Permissions;
using System.Xml;
using System.ServiceModel;

using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

using System.Runtime.Serialization.Json;
using System.Runtime.Serialization.Formatters;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using System.Reflection;

namespace Elnerex.SharePoint.ConnectSP
{
    /// <summary>
    /// The Elnerex ConnectSP web part reachs into the user profile store to
    /// retrive user profile information and embeds the FMP player for the
    /// specifed FMP output file
    /// </summary>
    public class ConnectSPWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        private const string _ascxPath = @"~/_CONTROLTEMPLATES/Elnerex.SharePoint.ViewMap/ElnerexViewMapWebPart/ElnerexViewMapUserControl.ascx";
        /// <summary>
        /// Appended to the current web's URL in RenderContents to form the save URL that is
        /// substituted for the $SAVE_URL$ token.
        /// </summary>
        private const string savePathUrl = "/_layouts/Elnerex/MapShareForm.aspx";

        /// <summary>
        /// Layouts-relative folder holding the player SWF, popup page, blank map, default maps and
        /// free-trial XML; it is prefixed with the web URL for browser use, or mapped to a disk
        /// path in resolveFreeTrial.
        /// </summary>
        private const string cSWFLocation = "/_layouts/Elnerex/swf/";
        /// <summary>
        /// Base name used by buildDefaultMapURL, which may append a language suffix and always
        /// appends ".xml".
        /// </summary>
        private const string cDefaultMapFile = "DefaultMap";
        /// <summary>
        /// Read by resolveFreeTrial; the XML's root element may contain a Visible and a URL child
        /// whose texts override the free-trial defaults.
        /// </summary>
        private const string cFreeTrialFile = "FreeTrial.xml";
        private const string cVisible = "Visible";
        private const string cURL = "URL";
        /// <summary>
        /// Compared against the lower-cased Visible text, so "True" and "TRUE" both count as true.
        /// </summary>
        private const string cTrue = "true";

        // these tokens are replaced with their actual values
        // in the embedMMViewerHTML() method
        private const string _SWF_URL = "$SWF_URL$";
        private const string _POPUP_URL = "$POPUP_URL$";
        private const string _DIV_ID = "$DIV_ID$";
        private const string _WIDTH = "$WIDTH$";
        private const string _HEIGHT = "$HEIGHT$";
        private const string _LANGUAGE = "$LANGUAGE$";
        private const string _MAP_URL = "$MAP_URL$";
        private const string _SHOW_FREE_TRIAL = "$SHOW_FREE_TRIAL$";
        private const string _SHOW_FREE_TRIAL_URL = "$SHOW_FREE_TRIAL_URL$";
        private const string _ERROR_MESSAGE = "$ERROR_MESSAGE$";
        private const string _REQUIRES_FLASH_10_ = "$REQUIRES_FLASH_10$";
        private const string _ALERT_MESSAGE_ = "$ALERT_MESSAGE$";
        private const string _EDITABLE_PLAYER_MODE = "$EDITABLE_PLAYER_MODE$";
        private const string _MAP_READ_ONLY = "$MAP_READ_ONLY$";
        private const string _SOURCE_URL = "$SOURCE_URL$";
        private const string _SAVE_URL = "$SAVE_URL$";
        private const string _TASK_SVC_URL = "$TASK_SVC_URL$";
        private const string _FOCUS_TOPIC_ID = "$FOCUS_TOPIC_ID$";
        private const string _SEARCH_TOPIC_TITLE = "$SEARCH_TOPIC_TITLE$";
        private const string _FULL_WEB_URL = "$FULL_WEB_URL$";
        private const string _ELNEREX_LAYOUTS_PATH = "$ELNEREX_LAYOUTS_PATH$";
        private const string _ELNEREX_VTIBIN_PATH = "$ELNEREX_VTIBIN_PATH$";
        private const string _COMPATIBILITY_LEVEL = "$COMPATIBILITY_LEVEL$";
        private const string _version = "2.0.101.0";
        /// <summary>
        /// File in the player folder used as the map when no mindMapUrl is in the query and
        /// _defaultMapUrl is null.
        /// </summary>
        private const string BLANK_MAP = "blank.mmap";

        // SPException error codes handled when applying the license
        private const int cErrorOpeningReadOnly = 1;
        private const int cErrorAttemptedWrite = 4;
        /// <summary>
        /// Together with the other two codes, this sends the request to ReOpenAsReadOnly; unlike
        /// cErrorAttemptedWrite, it clears the message only when the license is not read-only.
        /// </summary>
        private const int cErrorFileNotFound = 5;

        /// <summary>
        /// Template with {0} for the map URL and {1} for the exception text, filled in with
        /// string.Replace calls rather than String.Format.
        /// </summary>
        private const string cMapCannotBeOpened = LogMessages.MAP_OPEN_ERROR;
        private const int cMapCannotBeOpenedEventId = LogMessages.MAP_OPEN_ERROR_EVENTID;

        /// <summary>
        /// Resolved once per instance and substituted verbatim for $SEARCH_TOPIC_TITLE$ inside a
        /// double-quoted script string.
        /// </summary>
        private string SearchTopicTitle = Localization.GetResourceString("SearchTopicTitle");
        /// <summary>
        /// Evaluated when the web part is constructed; HttpRequest's indexer also looks at form,
        /// cookie and server variables, so any "debug" entry with any value makes GetMapUrl echo
        /// the resolved URL into the response.
        /// </summary>
        private bool IsDebug = System.Web.HttpContext.Current.Request["debug"] != null;
        /// <summary>
        /// Filled in by ConnectSPLicense.GetFlags only on the edit-mode path of OnInit; otherwise
        /// it stays false and renders as the script literal false.
        /// </summary>
        private bool CompatibilityLevel;

        /// <summary>
        /// Whitelist for pass(); entries carry the leading dot because Path.GetExtension returns
        /// it, and the candidate extension is lower-cased before the lookup.
        /// </summary>
        private static readonly List<string> _extensions = new List<string>() { ".mmap", ".xmmap", ".mmat", ".xmmat", ".mmas", ".xmmas", ".xml" };

        [LocalizedWebDisplayName("WebPart_Version")]
        [LocalizedWebDescription("WebPart_Version_Description")]
        [LocalizedCategory("ConnectSP_Player_Properties")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        public string Version
        {
            get
            {
                // The getter reads the product version from the file version resource of the
                // assembly running this code, so it reports the deployed binary and not any stored
                // personalization value.
                using (SPMonitoredScope monitoredScope = new SPMonitoredScope("Elnerex WebPart get_Version"))
                {
                    Assembly assem = Assembly.GetExecutingAssembly();
                    System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(assem.Location);
                    return fvi.ProductVersion;
                }
            }
            // Values assigned by the tool pane or personalization are discarded.
            set
            {
            }
        }

        private string _defaultMapUrl;
        /// <summary>
        /// Shared-scope map URL, used only when the query string has no mindMapUrl; RenderContents
        /// treats null and empty alike when resolving filePath, so either value renders nothing.
        /// </summary>
        [LocalizedWebDisplayName("MindMap_Url")]
        [LocalizedWebDescription("MindMap_Url_Description")]
        [LocalizedCategory("ConnectSP_Player_Properties")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        public string DefaultMapUrl
        {
            get { return _defaultMapUrl; }
            set { _defaultMapUrl = value; }
        }

        // 6331999 Feature: make connect title bar title track document title
        private string _pageTitle = "";
        /// <summary>
        /// Set in OnInit from the document's Title, falling back to its Name when the title is
        /// empty.
        /// </summary>
        public string PageTitle
        {
            get { return _pageTitle; }
            set { _pageTitle = value; }
        }

        // 6061356 Feature: control free trial visibility and url
        private bool _showFreeTrial = true;
        /// <summary>
        /// Starts as true and can be overridden only by resolveFreeTrial, which RenderContents
        /// calls before it builds the template.
        /// </summary>
        public bool ShowFreeTrial
        {
            get { return _showFreeTrial; }
        }

        private string _showFreeTrialURL = "http://www.vendor.example/MMWinTrial/en";
        /// <summary>
        /// Default free-trial link; it is replaced by the URL element's text when the free-trial
        /// XML supplies one.
        /// </summary>
        public string ShowFreeTrialURL
        {
            get { return _showFreeTrialURL; }
        }

        /// <summary>
        /// Empty means no message. When it is non-empty, RenderContents writes it to an
        /// ErrorMessage script variable (Continue) or shows it in an alert before redirecting.
        /// </summary>
        private string checkOutErrorMessage = string.Empty;
        /// <summary>
        /// Decides the whole render: Continue embeds the player, ReOpenAsReadOnly reloads the page
        /// without Mode, and BlockAccess skips the includes and returns to the Source URL.
        /// </summary>
        private RedirectAction reDirectAction = RedirectAction.Continue;
        /// <summary>
        /// RenderContents writes nothing unless this is non-empty. It is set from the unescaped
        /// mindMapUrl in OnInit or from DefaultMapUrl's server-relative URL in RenderContents.
        /// </summary>
        private string filePath = "";
        /// <summary>
        /// Holds the query-string values keyed with any "amp;" text removed and with the values
        /// trimmed; OnInit may also rewrite mindMapUrl and add a Source entry.
        /// </summary>
        private Dictionary<string, string> parsedQueryStringDict = new Dictionary<string, string>();

        /// <summary>
        /// parse querystring parameters
        /// config document library permissions
        /// Check map exist
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            // The base initialization runs first so the page and request are wired up before this
            // method reads Page.Request.
            base.OnInit(e);

            // IE8 user agents receive an X-UA-Compatible header that asks the browser to render in
            // IE8 document mode.
            if (Page.Request.UserAgent.IndexOf("MSIE 8.0;") >= 0)
            {
                Page.Response.AppendHeader("X-UA-Compatible", "IE=8");
            }

            // Links that were HTML-encoded twice arrive with keys such as "amp;Mode"; stripping
            // "amp;" maps them back to "Mode". A value given without a name has a null key and is
            // skipped. If both "Mode" and "amp;Mode" are present, Add throws ArgumentException
            // because the stripped keys collide.
            foreach (string key in Page.Request.QueryString.Keys)
            {
                if (!string.IsNullOrEmpty(key))
                {
                    parsedQueryStringDict.Add(key.Replace("amp;", string.Empty), Page.Request.QueryString[key].Trim());
                }
            }

            if (parsedQueryStringDict.ContainsKey("mindMapUrl"))
            {
                Controls.Add(new LiteralControl("<h1>mindmapurl found</h1>"));
                // ItemId and ListId take precedence over the given mindMapUrl. int.Parse, the Guid
                // constructor and the list lookup throw on malformed or unknown values, and OnInit
                // does not catch those exceptions.
                if(parsedQueryStringDict.ContainsKey("ItemId") && parsedQueryStringDict.ContainsKey("ListId"))
                {
                    int itemId = int.Parse(parsedQueryStringDict["ItemId"]);
                    Guid listId = new Guid(parsedQueryStringDict["ListId"]);
                    string url = SPUrlUtility.CombineUrl(SPContext.Current.Web.ServerRelativeUrl,
                        SPContext.Current.Web.Lists[listId].GetItemById(itemId).Url);
                   
                    // The combined URL is escaped so that it can pass through the same
                    // UnescapeDataString step below as a mindMapUrl that came from the query
                    // string.
                    parsedQueryStringDict.Remove("mindMapUrl");                                        
                    parsedQueryStringDict.Add("mindMapUrl", System.Uri.EscapeDataString(url));
                }
                // A Source entry is guaranteed from here on, because RenderContents indexes
                // parsedQueryStringDict["Source"] directly in every mindMapUrl branch.
                if (!parsedQueryStringDict.ContainsKey("Source"))
                {
                    parsedQueryStringDict.Add("Source", SPContext.Current.Web.Url);
                }

                // For example, "Shared%20Documents%2Fa.mmap" becomes "Shared Documents/a.mmap",
                // the form GetFile expects.
                filePath = System.Uri.UnescapeDataString(parsedQueryStringDict["mindMapUrl"]);
                // GetFile returns an object even for a missing path, so Exists decides whether any
                // edit checks run.
                SPFile file = SPContext.Current.Web.GetFile(filePath);

                if (file.Exists)
                {
                    //6331999 Feature: make connect title bar title track document title
                    PageTitle = file.Title;
                    if (string.IsNullOrEmpty(file.Title))
                    {
                        PageTitle = file.Name;
                    }

                    // Only a Mode value equal to "edit" in any letter case starts the license and
                    // lock checks; any other value renders read-only.
                    if (parsedQueryStringDict.ContainsKey("Mode"))
                    {
                        if (parsedQueryStringDict["Mode"].ToLower() == "edit")
                        {
                            try
                            {
                                // ApplyLicense reports problems as SPException error codes, and
                                // the catch below maps them to a message and a redirect.
                                ConnectSPLicense.ApplyLicense(SPContext.Current.Web.CurrentUser, SPContext.Current.Web);
                                bool IsReadOnlyLicense = true;
                                bool IsLimitLicense = true;
                                // The true initial values are overwritten by the out parameters;
                                // GetFlags also writes the CompatibilityLevel field.
                                ConnectSPLicense.GetFlags(out IsReadOnlyLicense, out IsLimitLicense, out CompatibilityLevel);
                            }
                            catch (SPException ex)
                            {
                                #region Catch exception due to file is checked out by other user or being edited by other user.
                                checkOutErrorMessage = ex.Message;
                                bool IsReadOnlyLicense = true;
                                bool IsLimitLicense = true;
                                ConnectSPLicense.GetFlags(out IsReadOnlyLicense, out IsLimitLicense, out CompatibilityLevel);
                                // The message is dropped in three cases: code
                                // cErrorOpeningReadOnly with a license that is not limited, any
                                // other code with a license that is not read-only, or code
                                // cErrorAttemptedWrite. For example, code 5 with a read-only
                                // license keeps ex.Message, which is then shown in the read-only
                                // reload.
                                if (ex.ErrorCode.Equals(cErrorOpeningReadOnly) && !IsLimitLicense)
                                {
                                    checkOutErrorMessage = string.Empty;
                                }
                                else if (!ex.ErrorCode.Equals(cErrorOpeningReadOnly) && !IsReadOnlyLicense)
                                {
                                    checkOutErrorMessage = string.Empty;
                                }
                                else if (ex.ErrorCode.Equals(cErrorAttemptedWrite))
                                {
                                    checkOutErrorMessage = string.Empty;
                                }
                                reDirectAction = RedirectAction.Continue;
                                // Whatever happened to the message, these three codes reload the
                                // map read-only; any other code continues to the document-library
                                // checks below.
                                if (ex.ErrorCode.Equals(cErrorOpeningReadOnly)
                                    || ex.ErrorCode.Equals(cErrorAttemptedWrite)
                                    || ex.ErrorCode.Equals(cErrorFileNotFound))
                                {
                                    reDirectAction = RedirectAction.ReOpenAsReadOnly;
                                }
                                // When Common.THROW_ERR is set, the exception is rethrown after
                                // the state above has been recorded.
                                if (Common.THROW_ERR) { throw; }
                                #endregion
                            }
                            catch (System.Threading.ThreadAbortException threadAbortEx)
                            {
                                // This exception is always to be thrown. So handling it inside the catch block.
                                //Logging to ULS Log
                                EventProvider.WriteError("Thread abort exception: " + cMapCannotBeOpened.Replace("{0}", DefaultMapUrl).Replace("{1}", threadAbortEx.ToString()), cMapCannotBeOpenedEventId);
                                // The runtime raises ThreadAbortException again when this catch
                                // block ends, so the logging here is the only handling it gets.
                                Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, threadAbortEx);
                                if (Common.THROW_ERR) { throw; }
                            }
                            catch (Exception ex)
                            {
                                //Logging to ULS Log
                                EventProvider.WriteError(cMapCannotBeOpened.Replace("{0}", DefaultMapUrl).Replace("{1}", ex.ToString()), cMapCannotBeOpenedEventId);
                                // Any other failure is logged, and reDirectAction stays Continue,
                                // so the checkout and lock checks below still run.
                                Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                                if (Common.THROW_ERR) { throw; }
                            }


                            // Checkout and lock checks run only when the license step left the
                            // request on Continue and the file sits in a document library.
                            if (reDirectAction == RedirectAction.Continue
                                && file.Item.ParentList is SPDocumentLibrary)
                            {
                                // document library level permission checking.
                                SPDocumentLibrary documentLibrary = file.Item.ParentList as SPDocumentLibrary;
                                // An online checkout blocks access unless the current user is the
                                // one who checked out the file, matched by login name or by user
                                // token. A checkout owner that cannot be read counts as another
                                // user.
                                if (file.CheckOutType == SPFile.SPCheckOutType.Online)
                                {
                                    SPUser checkedoutUser = null;
                                    try
                                    {
                                         checkedoutUser = file.CheckedOutByUser;
                                    }
                                    catch { }
                                    if (checkedoutUser == null
                                        || (!SPContext.Current.Web.CurrentUser.LoginName.Equals(checkedoutUser.LoginName)
                                        && !SPContext.Current.Web.CurrentUser.UserToken.CompareUser(checkedoutUser.UserToken)))
                                    {
                                        checkOutErrorMessage
                                            = Localization.GetResourceString("Message_Popup_CheckedOutByOtherUser");
                                        reDirectAction = RedirectAction.BlockAccess;
                                        // Returning here keeps the state that was just set;
                                        // RenderContents then writes only the alert and the
                                        // redirect to Source.
                                        return;
                                    }
                                }
                                else if (!string.IsNullOrEmpty(file.LockId))
                                {
                                    // only update operation can break the exclusive locked state.
                                    SPUser lockedUser = file.LockedByUser;
                                    if (!SPContext.Current.Web.CurrentUser.LoginName.Equals(lockedUser.LoginName)
                                        && !SPContext.Current.Web.CurrentUser.UserToken.CompareUser(lockedUser.UserToken))
                                    {
                                        checkOutErrorMessage
                                            = String.Format(Localization.GetResourceString(
                                            "Message_Popup_LockedForEditingByOtherUser"), file.Name, lockedUser.Name);
                                        reDirectAction = RedirectAction.ReOpenAsReadOnly;
                                        return;
                                    }
                                }
                                else if (documentLibrary.ForceCheckout)
                                {
                                    // if document library require check-in/check-out
                                    // but the file is neither checked in or exclusive locked
                                    SPUser forcedCheckOutUser = null;
                                    try
                                    {
                                        forcedCheckOutUser = file.CheckedOutByUser;
                                    }
                                    catch { }
                                    if (forcedCheckOutUser == null)
                                    {
                                        try
                                        {
                                            // Writes made during a GET request need
                                            // AllowUnsafeUpdates; the finally block turns it off
                                            // again even when CheckOut or Update throws.
                                            file.Web.AllowUnsafeUpdates = true;
                                            file.CheckOut(SPFile.SPCheckOutType.Offline, DateTime.Now.ToString());
                                            file.Update();
                                        }
                                        catch
                                        {
                                            checkOutErrorMessage
                                                = Localization.GetResourceString("Message_Popup_CheckOutFirst");
                                        }
                                        finally
                                        {
                                            file.Web.AllowUnsafeUpdates = false;
                                        }
                                        reDirectAction = RedirectAction.BlockAccess;
                                        return;
                                    }
                                }
                                else
                                {
                                    // No checkout is involved, so an exclusive server-side lock is
                                    // taken. The timeout is AddHours(1.0) minus a second
                                    // DateTime.Now reading, which comes to about one hour.
                                    try
                                    {
                                        file.Web.AllowUnsafeUpdates = true;
                                        file.Lock(SPFile.SPLockType.Exclusive, "MapEditLock", DateTime.Now.AddHours(1.0).Subtract(DateTime.Now));
                                        file.Update();
                                    }
                                    catch
                                    {
                                    }
                                    finally
                                    {
                                        file.Web.AllowUnsafeUpdates = false;
                                    }
                                    // This line runs after the try block, so the client-side
                                    // locking template is chosen whether or not the Lock call
                                    // above succeeded.
                                    lockFile = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When true, embedMMViewerHTML uses EMBED_MMVIEWER_HTML_WITH_LOCK in place of the plain
        /// viewer template.
        /// </summary>
        bool lockFile = false;

        /// <summary>
        /// Verbatim template in which doubled quotes stand for single quotes. On load it checks for
        /// Flash through ActiveX or navigator.mimeTypes and, if Flash is missing, shows the
        /// requires-Flash text. It stretches the player in Firefox on mindMapUrl pages and queues
        /// LoadConnectSPWebPart on SharePoint's _spBodyOnLoadFunctionNames. The hidden anchors
        /// repeat the URLs so that a page-rewriting DanaUrl function, if one exists, can translate
        /// them. Tokens are inserted verbatim, so each value must already be safe inside a
        /// double-quoted script string.
        /// </summary>
        private const string EMBED_MMVIEWER_HTML = @"
        <!-- 'the 'flashcontent' div is replaced with the appropriate object embed html by swfobject.  If it fails, the div text below is displayed-->
         <div id=""flashcontent"" style=""width:100%;height:100%""></div>
        
        <script  type=""text/javascript"">
            $(document).ready(function() {

                 //javascript function to parse query string. 
                function getParameterByName(name) {
                    name = name.replace(/[\[]/, ""\\["").replace(/[\]]/, ""\\]"");
                    var regex = new RegExp(""[\\?&]"" + name + ""=([^&#]*)""),
                        results = regex.exec(location.search);
                    return results == null ? """" : decodeURIComponent(results[1].replace(/\+/g, "" ""));
                }

                var hasFlashInstalled = false;
                var requireFlash = ""$REQUIRES_FLASH_10$"";
                try {
                  var fo = new ActiveXObject('ShockwaveFlash.ShockwaveFlash');
                  if (fo) {
                    hasFlashInstalled = true;
                  }
                } catch (e) {
                  if (navigator.mimeTypes
                        && navigator.mimeTypes['application/x-shockwave-flash'] != undefined
                        && navigator.mimeTypes['application/x-shockwave-flash'].enabledPlugin) {
                    hasFlashInstalled = true;
                  }
                }
                
                if (!hasFlashInstalled){
                     $(""#flashcontent"").css(""width"",""100%"");
                     $(""#flashcontent"").css(""height"",""100%"");
                     $(""#flashcontent"").css(""background"",""#ccccff"");
                     $(""#flashcontent"").text(requireFlash);
                }

                //flashcontent not being 100% in FireFox. Resize only for FireFox
                if(navigator.userAgent.toLowerCase().indexOf('firefox') > -1)
                {
                       //If Firefox and if only if the query string has 'mindMapURl', do the resize, else, it resizes mindmap viewer webpart in Firefox MWESP-1485

                        if (getParameterByName('mindMapUrl') != """") {
                            //alert('Inside mindMap Page');
                            var bodyheight = $(document).height();
                            $(""#flashcontent"").height(bodyheight);
                        }
                }
            });
                
            var fullWebUrl = ""$FULL_WEB_URL$"";
            var taskSvcUrl = ""$TASK_SVC_URL$"";
            var focusTopicID = ""$FOCUS_TOPIC_ID$"";
            var searchTopicTitle = ""$SEARCH_TOPIC_TITLE$""; 
            var mjLayoutsPath = ""$ELNEREX_LAYOUTS_PATH$"";   
            splC.mjLayouts = ""$ELNEREX_LAYOUTS_PATH$"";   
            splC.mjVtiBin = ""$ELNEREX_VTIBIN_PATH$"";   
            spl.markTopicsReadOnlyForMM = $COMPATIBILITY_LEVEL$; 
            function LoadConnectSPWebPart(){
                //mindManagerWebPart.launchPlayer(""$SWF_URL$"", ""100%"", ""100%"", ""$LANGUAGE$"", ""$MAP_URL$"", ""$SHOW_FREE_TRIAL$"", ""$SHOW_FREE_TRIAL_URL$"", ""$EDITABLE_PLAYER_MODE$"", ""$MAP_READ_ONLY$"", ""$SOURCE_URL$"", ""$SAVE_URL$"" );   
                var mapUrl = ""$MAP_URL$"";
                var freeTrialUrl = ""$SHOW_FREE_TRIAL_URL$"";
                var sourceUrl = ""$SOURCE_URL$"";
                var saveUrl = ""$SAVE_URL$"";
                var swfUrl = ""$SWF_URL$""
                try{
                    if (typeof DanaUrl == 'function') { /*DanaUrl is the function used by Juniper content engine that translates javascript functions.*/
                        mapUrl = DanaUrl($(""#hidMapUrl"").attr(""href""));
                        freeTrialUrl = DanaUrl($(""#hidfreeTrialUrl"").attr(""href""));
                        sourceUrl = DanaUrl($(""#hidsourceUrl"").attr(""href""));
                        saveUrl = DanaUrl($(""#hidsaveUrl"").attr(""href""));
                        swfUrl = DanaUrl($(""#hidswfUrl"").attr(""href""));
                        }
                    } catch(e) {}
                mindManagerWebPart.launchPlayer(""$SWF_URL$"", ""100%"", ""100%"", ""$LANGUAGE$"", mapUrl, ""$SHOW_FREE_TRIAL$"", freeTrialUrl, ""$EDITABLE_PLAYER_MODE$"", ""$MAP_READ_ONLY$"", sourceUrl, saveUrl );   
            }            
            _spBodyOnLoadFunctionNames.push('LoadConnectSPWebPart');   
        </script><div id=""sitesDialog""></div>
        <a style='display:none' id='hidMapUrl' href='$MAP_URL$' value='$MAP_URL$'>mapurl</a>
        <a style='display:none' id='hidfreeTrialUrl' href='$SHOW_FREE_TRIAL_URL$' value='$SHOW_FREE_TRIAL_URL$'>freeTrialUrl</a>
        <a style='display:none' id='hidsourceUrl' href='$SOURCE_URL$' value='$SOURCE_URL$'>sourceUrl</a>
        <a style='display:none' id='hidsaveUrl' href='$SAVE_URL$' value='$SAVE_URL$'>saveUrl</a>
        <a style='display:none' id='hidswfUrl' href='$SWF_URL$' value='$SWF_URL$'>swfUrl</a>        
        ";

        /// <summary>
        /// Error variant chosen by embedMMViewerHTML for site administrators when the map URL fails
        /// the extension check. It shows a banner, launches the player with the popup URL and the
        /// default map, and raises the invalid-URL alert while the script is parsed.
        /// </summary>
        private const string EMBED_ERROR_HTML =
            "\r\n                <div style=\"vertical-align: baseline;  \r\n" +
            "\t                font-family: inherit;  \r\n" +
            "\t                font-style: inherit;  \r\n" +
            "\t                font-size: 100%;  \r\n" +
            "\t                border: none;  \r\n" +
            "\t                height: 58px;\r\n" +
            "\t                width: 100%;\r\n" +
            "\t                padding: 0; \t                 \r\n" +
            "\t                margin: 1,1,1,1;\r\n" +
            "\t                background-image: url(/_layouts/Elnerex/images/bgViewer.jpg);\r\n" +
            "\t                background-repeat: repeat-x;\">\r\n" +
            "                <img src=\"/_layouts/Elnerex/images/logoViewer.gif\" width=\"268\" height=\"58\" border=\"0\" />\r\n" +
            "                </div>\r\n" +
            "                <!-- 'the 'flashcontent' div is replaced with the appropriate object embed html by swfobject.  If it fails, the div text below is displayed-->\r\n" +
            "                <div id=\"flashcontent\">$REQUIRES_FLASH_10$</div>\r\n" +
            "\r\n" +
            "                <script  type=\"text/javascript\">\r\n" +
            "                    var fullWebUrl = \"$FULL_WEB_URL$\";\r\n" +
            "                    var searchTopicTitle = \"$SEARCH_TOPIC_TITLE$\";\r\n" +
            "                    var mjLayoutsPath = \"$ELNEREX_LAYOUTS_PATH$\";   \r\n" +
            "                    splC.mjLayouts = \"$ELNEREX_LAYOUTS_PATH$\";   \r\n" +
            "                    splC.mjVtiBin = \"$ELNEREX_VTIBIN_PATH$\"; \r\n" +
            "                    spl.markTopicsReadOnlyForMM = $COMPATIBILITY_LEVEL$; \r\n" +
            "                    function LoadConnectSPWebPart(){\r\n" +
            "                        mindManagerWebPart.launchPlayer(\"$SWF_URL$\", \"$POPUP_URL$\", \"100%\", \"100%\", \"$LANGUAGE$\", \"$MAP_URL$\", \"$SHOW_FREE_TRIAL$\", \"$SHOW_FREE_TRIAL_URL$\", \"\", \"$SAVE_URL$\");                    \r\n" +
            "                    }\r\n" +
            "                    _spBodyOnLoadFunctionNames.push('LoadConnectSPWebPart');   \r\n" +
            "\r\n" +
            "                    window.alert(\"$ALERT_MESSAGE$\");\r\n" +
            "                </script>";

        /// <summary>
        /// Same as EMBED_MMVIEWER_HTML, plus a first script that uses the WebDAV client library
        /// included in CreateChildControls. That script takes an exclusive lock on $MAP_URL$ for 15
        /// * 60 = 900 seconds, renews it every 180000 ms (3 minutes), and unlocks on page unload.
        /// </summary>
        private readonly string EMBED_MMVIEWER_HTML_WITH_LOCK = @"
        <!-- 'the 'flashcontent' div is replaced with the appropriate object embed html by swfobject.  If it fails, the div text below is displayed-->
        <!-- <div id=""flashcontent"" style=""width:100%;height:100%;background:#ccccff"">$REQUIRES_FLASH_10$</div> -->
        
        <script type=""text/javascript"">
            var oNS = ITHit.WebDAV.Client;
            var session = new oNS.WebDavSession();
            var item = session.OpenResource(""$MAP_URL$"");
            var lockInfo = item.Lock(oNS.LockScope.Exclusive, false, ""me"", 15 * 60);

            window.onunload = function() { return item.Unlock(); };
           
            function refreshLock()
            {
                item.RefreshLock(lockInfo.LockToken.LockToken, 15 * 60)
                setTimeout(refreshLock, 180000);
            }
            setTimeout(refreshLock, 180000);

        </script>
        <!-- 'the 'flashcontent' div is replaced with the appropriate object embed html by swfobject.  If it fails, the div text below is displayed-->
         <div id=""flashcontent"" style=""width:100%;height:100%""></div>
        
        <script  type=""text/javascript"">
            $(document).ready(function() {

                 //javascript function to parse query string. 
                function getParameterByName(name) {
                    name = name.replace(/[\[]/, ""\\["").replace(/[\]]/, ""\\]"");
                    var regex = new RegExp(""[\\?&]"" + name + ""=([^&#]*)""),
                        results = regex.exec(location.search);
                    return results == null ? """" : decodeURIComponent(results[1].replace(/\+/g, "" ""));
                }

                var hasFlashInstalled = false;
                var requireFlash = ""$REQUIRES_FLASH_10$"";
                try {
                  var fo = new ActiveXObject('ShockwaveFlash.ShockwaveFlash');
                  if (fo) {
                    hasFlashInstalled = true;
                  }
                } catch (e) {
                  if (navigator.mimeTypes
                        && navigator.mimeTypes['application/x-shockwave-flash'] != undefined
                        && navigator.mimeTypes['application/x-shockwave-flash'].enabledPlugin) {
                    hasFlashInstalled = true;
                  }
                }
                
                if (!hasFlashInstalled){
                     $(""#flashcontent"").css(""width"",""100%"");
                     $(""#flashcontent"").css(""height"",""100%"");
                     $(""#flashcontent"").css(""background"",""#ccccff"");
                     $(""#flashcontent"").text(requireFlash);
                }

                //flashcontent not being 100% in FireFox. Resize only for FireFox
                if(navigator.userAgent.toLowerCase().indexOf('firefox') > -1)
                {
                       //If Firefox and if only if the query string has 'mindMapURl', do the resize, else, it resizes mindmap viewer webpart in Firefox MWESP-1485

                        if (getParameterByName('mindMapUrl') != """") {
                            //alert('Inside mindMap Page');
                            var bodyheight = $(document).height();
                            $(""#flashcontent"").height(bodyheight);
                        }
                }
            });
                
            var fullWebUrl = ""$FULL_WEB_URL$"";
            var taskSvcUrl = ""$TASK_SVC_URL$"";
            var focusTopicID = ""$FOCUS_TOPIC_ID$"";
            var searchTopicTitle = ""$SEARCH_TOPIC_TITLE$""; 
            var mjLayoutsPath = ""$ELNEREX_LAYOUTS_PATH$"";   
            splC.mjLayouts = ""$ELNEREX_LAYOUTS_PATH$"";   
            splC.mjVtiBin = ""$ELNEREX_VTIBIN_PATH$"";   
            spl.markTopicsReadOnlyForMM = $COMPATIBILITY_LEVEL$; 
            function LoadConnectSPWebPart(){
                //mindManagerWebPart.launchPlayer(""$SWF_URL$"", ""100%"", ""100%"", ""$LANGUAGE$"", ""$MAP_URL$"", ""$SHOW_FREE_TRIAL$"", ""$SHOW_FREE_TRIAL_URL$"", ""$EDITABLE_PLAYER_MODE$"", ""$MAP_READ_ONLY$"", ""$SOURCE_URL$"", ""$SAVE_URL$"" );   
                var mapUrl = ""$MAP_URL$"";
                var freeTrialUrl = ""$SHOW_FREE_TRIAL_URL$"";
                var sourceUrl = ""$SOURCE_URL$"";
                var saveUrl = ""$SAVE_URL$"";
                var swfUrl = ""$SWF_URL$""
                try{
                    if (typeof DanaUrl == 'function') { /*DanaUrl is the function used by Juniper content engine that translates javascript functions.*/
                        mapUrl = DanaUrl($(""#hidMapUrl"").attr(""href""));
                        freeTrialUrl = DanaUrl($(""#hidfreeTrialUrl"").attr(""href""));
                        sourceUrl = DanaUrl($(""#hidsourceUrl"").attr(""href""));
                        saveUrl = DanaUrl($(""#hidsaveUrl"").attr(""href""));
                        swfUrl = DanaUrl($(""#hidswfUrl"").attr(""href""));
                        }
                    } catch(e) {}
                mindManagerWebPart.launchPlayer(""$SWF_URL$"", ""100%"", ""100%"", ""$LANGUAGE$"", mapUrl, ""$SHOW_FREE_TRIAL$"", freeTrialUrl, ""$EDITABLE_PLAYER_MODE$"", ""$MAP_READ_ONLY$"", sourceUrl, saveUrl );   
            }            
            _spBodyOnLoadFunctionNames.push('LoadConnectSPWebPart');   
        </script><div id=""sitesDialog""></div>
        <a style='display:none' id='hidMapUrl' href='$MAP_URL$' value='$MAP_URL$'>mapurl</a>
        <a style='display:none' id='hidfreeTrialUrl' href='$SHOW_FREE_TRIAL_URL$' value='$SHOW_FREE_TRIAL_URL$'>freeTrialUrl</a>
        <a style='display:none' id='hidsourceUrl' href='$SOURCE_URL$' value='$SOURCE_URL$'>sourceUrl</a>
        <a style='display:none' id='hidsaveUrl' href='$SAVE_URL$' value='$SAVE_URL$'>saveUrl</a>
        <a style='display:none' id='hidswfUrl' href='$SWF_URL$' value='$SWF_URL$'>swfUrl</a>        
        ";

        /// <summary>
        /// Include registration is skipped for BlockAccess because that render only writes a
        /// redirect. The includes are registered in dependency order, with jQuery first since later
        /// scripts and the templates use $; a repeated key is emitted only once per page.
        /// </summary>
        protected override void CreateChildControls()
        {
            using (SPMonitoredScope monitoredScope = new SPMonitoredScope("Elnerex WebPart Loads"))
            {                    
                if (reDirectAction != RedirectAction.BlockAccess)
                {
                    this.Page.ClientScript.RegisterClientScriptInclude("jquery.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/lib/jQuery/js/jquery.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("jquery-ui.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/lib/jQuery/js/jquery-ui.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("jquery-ui-i18n.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/lib/jQuery/js/jquery-ui-i18n.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("jquery.jstree.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/lib/jsTree/jquery.jstree.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("json2.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/lib/json2.js"));
                    // The jQuery UI theme is added as a child control, so it is registered through
                    // SharePoint's CSS registration rather than as a script include.
                    Controls.Add(new CssRegistration { Name = "/_layouts/Elnerex/lib/jQuery/css/theme/jquery-ui.css" });
                    this.Page.ClientScript.RegisterClientScriptInclude("api.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/swf/ext/api.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("mmwAPI.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/swf/mmwAPI.js"));
                    // if mac and safari need this one
                    this.Page.ClientScript.RegisterClientScriptInclude("mmwKeyHandling.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/swf/mmwKeyHandling.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("mmwUtilities.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/swf/mmwUtilities.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("swfmacmousewheel.js", SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/swf/swfmacmousewheel.js");
                    this.Page.ClientScript.RegisterClientScriptInclude("swfobject.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/swf/swfobject.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("version.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/swf/version.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("automation.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/swf/test/automation.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("mmwWebPartUtilities.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/swf/mmwWebPartUtilities.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("ITHitWebDAVClient.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/lib/WebDav/ITHitWebDAVClient.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("splCommon.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/splCommon.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("spLinker.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/Elnerex/scripts/spLinker.js"));

                }                
            }
        }

        /// <summary>
        /// Maps the free-trial XML to a disk path and reads its root's first Visible and URL
        /// children; a missing child leaves that default in place. A missing or malformed file is
        /// traced and otherwise ignored unless Common.THROW_ERR is set.
        /// </summary>
        private void resolveFreeTrial()
        {
            using (SPMonitoredScope monitoredScope = new SPMonitoredScope("Elnerex WebPart Resolve Free Trial"))
            {
                try
                {
                    string path = this.Context.Request.MapPath(cSWFLocation + cFreeTrialFile);
                    XmlDocument doc = new XmlDocument();
                    doc.Load(path);

                    XmlElement visible = doc.DocumentElement[cVisible];
                    XmlElement url = doc.DocumentElement[cURL];

                    if (visible != null)
                        _showFreeTrial = visible.InnerText.ToLowerInvariant() == cTrue;

                    if (url != null)
                        _showFreeTrialURL = url.InnerText;
                }
                catch (System.Exception ex)
                {
                    Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                    if (Common.THROW_ERR) { throw; }

                }
            }
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            using (SPMonitoredScope monitoredScope = new SPMonitoredScope("Elnerex WebPart RenderContents"))
            {
                // Without a mindMapUrl in the query, the configured DefaultMapUrl is resolved to
                // an absolute URL and opened through a new SPSite and SPWeb, which the using
                // blocks dispose. Only its server-relative URL is kept in filePath.
                if (!parsedQueryStringDict.ContainsKey("mindMapUrl") && !string.IsNullOrEmpty(DefaultMapUrl))
                {
                    try
                    {
                        string url = GetMapUrl(DefaultMapUrl);
                        using (SPSite site = new SPSite(url))
                        {
                            using (SPWeb web = site.OpenWeb())
                            {
                                SPFile file = web.GetFile(url);
                                filePath = file.ServerRelativeUrl;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure leaves filePath empty, so the block below writes nothing after
                        // the error is logged.
                        EventProvider.WriteError(cMapCannotBeOpened.Replace("{0}", DefaultMapUrl).Replace("{1}", ex.ToString()), cMapCannotBeOpenedEventId);
                        Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                        if (Common.THROW_ERR) { throw; }
                    }
                }

                if (!string.IsNullOrEmpty(filePath))
                {
                    // The server-relative path is looked up again in the current web, so a default
                    // map that lives in another site collection ends in the cannot-load message.
                    SPFile file = SPContext.Current.Web.GetFile(filePath);
                    if (file == null)
                    {
                        writer.Write(Localization.GetResourceString("WebPart_Error_NoMapSpecified"));
                    }
                    else
                        if (!file.Exists)
                        {
                            writer.Write(Localization.GetResourceString("WebPart_Error_CannotLoadMap"));
                        }
                        else
                            if (RedirectAction.Continue == reDirectAction)
                            {
                                // This must run before embedMMViewerHTML, which reads
                                // ShowFreeTrial and _showFreeTrialURL.
                                resolveFreeTrial();

                                //6056146 EndUser: add height, width parameters to webpart properties
                                string width = string.IsNullOrEmpty(base.Width) ? "100%" : base.Width;
                                string height = string.IsNullOrEmpty(base.Height) ? "100%" : base.Height;

                                string filename = SPContext.Current.Web.Url + cSWFLocation + "MindManager.swf";
                                string popupFilename = SPContext.Current.Web.Url + cSWFLocation + "MindManagerViewerPopup.html";
                                string lang = Localization.GetLanguageGeneral();

                                string playerMode = "false";
                                string readOnly = "false";

                                string mapUrl = "";
                                string documentLibrarySourceURL = "";

                                // Default-map rendering sets the player mode to "false" and
                                // read-only to "false" and passes no source URL.
                                if (!parsedQueryStringDict.ContainsKey("mindMapUrl"))
                                {
                                    if (_defaultMapUrl == null)
                                    {
                                        mapUrl = SPContext.Current.Web.Url + cSWFLocation + BLANK_MAP;
                                    }
                                    else
                                    {
                                        mapUrl = GetMapUrl(_defaultMapUrl);
                                    }
                                }
                                else
                                {
                                    // Query-driven rendering turns player mode on and returns to
                                    // the checked Source URL. The map is read-only unless Mode is
                                    // "edit" in any letter case; a missing Mode also means
                                    // read-only.
                                    playerMode = "true";
                                    mapUrl = SPContext.Current.Web.Url + "/" + file.Url;
                                    documentLibrarySourceURL = SourceUrlForScript(parsedQueryStringDict["Source"]);
                                    if (parsedQueryStringDict.ContainsKey("Mode"))
                                    {
                                        if (parsedQueryStringDict["Mode"].ToLower() == "edit")
                                        {
                                            readOnly = "false";
                                        }
                                        else
                                        {
                                            readOnly = "true";
                                        }
                                    }
                                    else
                                    {
                                        readOnly = "true";
                                    }
                                }

                                // The message is escaped because it is written inside a
                                // double-quoted script string below.
                                checkOutErrorMessage = Common.EscapeString(checkOutErrorMessage);

                                /*6291133 Support dynamic update after map save*/
                                string saveUrl = SPContext.Current.Web.Url + savePathUrl;
                                string sFocusTopicID = "";
                                if (parsedQueryStringDict.ContainsKey("topicId"))
                                {
                                    // topicId comes straight from the query string and lands in a
                                    // double-quoted script literal, so it is encoded as an
                                    // ECMAScript string literal first.
                                    sFocusTopicID = SPHttpUtility.EcmaScriptStringLiteralEncode(parsedQueryStringDict["topicId"]);
                                }

                                string generatedHTML = embedMMViewerHTML(filename, popupFilename, width, height, lang, mapUrl,
                                                                            playerMode, readOnly, documentLibrarySourceURL,
                                                                            saveUrl, sFocusTopicID);

                                // When a message exists, the global ErrorMessage variable is
                                // declared ahead of the template so the page scripts can read it.
                                if (string.IsNullOrEmpty(checkOutErrorMessage))
                                {
                                    writer.Write(generatedHTML);
                                }
                                else
                                {
                                    writer.Write("<script lang='javascript'>var ErrorMessage = \""
                                        + checkOutErrorMessage + "\"; </script>" + generatedHTML);
                                }

                            }
                            else
                                if (RedirectAction.ReOpenAsReadOnly == reDirectAction)
                                {
                                    // The page reloads at its own path with only mindMapUrl and
                                    // Source. Dropping Mode sends the next request down the
                                    // read-only path, where OnInit skips the license and lock
                                    // steps.
                                    string DocumentLibraryUrl = SourceUrlForScript(parsedQueryStringDict["Source"]);
                                    string mindmapview = EncodeUrlForScript(parsedQueryStringDict["mindMapUrl"]);
                                    writer.Write("<script lang='javascript'>");
                                    if (!string.IsNullOrEmpty(checkOutErrorMessage))
                                    {
                                        writer.Write("alert(\"" + Common.EscapeString(checkOutErrorMessage) + "\"); ");
                                    }
                                    writer.Write("location.href =\"" + SPContext.Current.Web.Url +
                                         SPEncode.HtmlEncode(Page.Request.Url.AbsolutePath) + "?mindMapUrl=" + mindmapview + "&Source="
                                        + DocumentLibraryUrl + "\";</script>");
                                }
                                else
                                    if (RedirectAction.BlockAccess == reDirectAction)
                                    {
                                        // The page returns to the Source URL in a single-quoted
                                        // script string; EncodeUrlForScript also percent-encodes
                                        // single quotes.
                                        string DocumentLibraryUrl = SourceUrlForScript(parsedQueryStringDict["Source"]);
                                        writer.Write("<script lang='javascript'>");
                                        if (!string.IsNullOrEmpty(checkOutErrorMessage))
                                        {
                                            writer.Write("alert(\"" + Common.EscapeString(checkOutErrorMessage) + "\");");
                                        }
                                        writer.Write("location.href ='" + DocumentLibraryUrl + "';</script>");
                                    }
                }
            }
        }

        /// <summary>
        /// Percent-encodes the characters of a URL that would end a script string or an attribute value.
        /// </summary>
        private static string EncodeUrlForScript(string url)
        {
            // Null and empty input is returned unchanged, so callers must handle null themselves.
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }
            StringBuilder encoded = new StringBuilder(url.Length);
            foreach (char c in url)
            {
                // Each listed character becomes the %XX form of its UTF-8 bytes; other characters,
                // including non-ASCII ones, are copied as is. For example, a b"<c becomes
                // a%20b%22%3Cc, and U+2028 becomes %E2%80%A8 because script parsers treat it as a
                // line break.
                if (c < 0x20 || c == 0x7f || c == ' ' || c == '"' || c == '\'' || c == '\\'
                    || c == '<' || c == '>' || c == '\u2028' || c == '\u2029')
                {
                    foreach (byte b in Encoding.UTF8.GetBytes(c.ToString()))
                    {
                        encoded.Append('%').Append(b.ToString("X2"));
                    }
                }
                else
                {
                    encoded.Append(c);
                }
            }
            return encoded.ToString();
        }

        /// <summary>
        /// Encodes a return URL for script; only relative, http and https URLs are kept.
        /// </summary>
        private static string SourceUrlForScript(string url)
        {
            // Encoding happens first, so the scheme test below sees the same string that will be
            // written into the script.
            string encoded = EncodeUrlForScript(url);
            if (string.IsNullOrEmpty(encoded))
            {
                return encoded;
            }
            int colon = encoded.IndexOf(':');
            // A colon counts as a scheme separator only if no '/', '?' or '#' comes before it.
            // "Docs/a:b" and "/sites/x" are kept, "mailto:x" is replaced by the current web URL,
            // and "HTTPS:..." passes because the scheme is lower-cased.
            if (colon >= 0 && encoded.IndexOfAny(new char[] { '/', '?', '#' }, 0, colon) < 0)
            {
                string scheme = encoded.Substring(0, colon).ToLowerInvariant();
                if (scheme != "http" && scheme != "https")
                {
                    return SPContext.Current.Web.Url;
                }
            }
            return encoded;
        }

        /// <summary>
        /// Check mmap,mmat and mmas extensions. Only ConnectSP files will pass.
        /// Avoid Microsoft Mail Message File ext:msg 
        /// </summary>
        /// <param name="url">url</param>
        /// <returns>true, if pass; false, otherwise</returns>
        private bool pass(string url) 
        {
            using (SPMonitoredScope monitoredScope = new SPMonitoredScope("Elnerex WebPart pass()"))
            {            
                // Path.GetExtension includes everything after the last dot, so a URL such as
                // "m.mmap?x=1" yields ".mmap?x=1" and fails the check.
                return _extensions.FindAll(c =>
                    c.Equals(Path.GetExtension(url).ToLowerInvariant())).Count > 0; 
            }
        }


        /// <summary>
        /// Determines the localize default map URL based on the current language setting
        /// </summary>
        /// <returns></returns>
        private string buildDefaultMapURL()
        {
            using (SPMonitoredScope monitoredScope = new SPMonitoredScope("Elnerex WebPart buildDefaultMapURL"))
            {            
                // For example, language "de-DE" gives cSWFLocation + "DefaultMap.de-DE.xml", and
                // the English-US setting gives cSWFLocation + "DefaultMap.xml"; the result is
                // layouts-relative, not absolute.
                string defaultMapName = cSWFLocation + cDefaultMapFile;
                string lang = Localization.GetLanguageSpecific();
                if (lang != Localization.cEnglishUS)
                    defaultMapName += "." + lang;
                defaultMapName += ".xml";
                return defaultMapName;
            }
        }

        /// <summary>
        /// Replace tokens in <see cref="EMBED_MMVIEWER_HTML"/> with correct values based on the parameters, 
        /// then return the resulting HTML used to embed the Flash Player in the web part.
        /// </summary>
        /// <param name="swfURL"></param>
        /// <param name="popupURL"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="language"></param>
        /// <param name="mapURL"></param>
        /// <param name="playerMode"></param>
        /// <param name="readOnly"></param>
        /// <param name="documentLibrarySourceURL"></param>
        /// <param name="sFocusTopicID"></param>
        /// <param name="saveUrl"></param>
        /// <returns></returns>
        private string embedMMViewerHTML(string swfURL, string popupURL, string width, string height, string language, string mapURL, string playerMode, string readOnly, string documentLibrarySourceURL, string saveUrl, string sFocusTopicID)
        {
            using (SPMonitoredScope monitoredScope = new SPMonitoredScope("Elnerex WebPart embedMMViewerHTML"))
            {
                StringBuilder html = null;

                // An empty map URL falls back to the localized default map with the normal (or
                // lock) template. A URL that passes the extension check keeps itself. Any other
                // URL is also replaced by the default map, and site administrators get the error
                // template with its alert.
                if (mapURL == null || mapURL.Length == 0)
                {
                    mapURL = buildDefaultMapURL();
                    html = new StringBuilder(lockFile ? EMBED_MMVIEWER_HTML_WITH_LOCK : EMBED_MMVIEWER_HTML);
                }
                else if (pass(mapURL))
                {
                    html = new StringBuilder(lockFile ? EMBED_MMVIEWER_HTML_WITH_LOCK : EMBED_MMVIEWER_HTML);
                }
                else
                {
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

                string error_noMindMapUrl = Localization.GetResourceString("Message_NoMindMapUrl");
                string error_needAdobePlayer = Localization.GetResourceString("Message_NeedAdobePlayer");
                string error_invalidMindMapUrl = Localization.GetResourceString("Message_InvalidMindMapUrl");

                // Every Replace scans the whole buffer, including values inserted earlier, so a
                // substituted value containing a later token would be rewritten as well. None of
                // the tokens contains another, so the order of these calls does not matter among
                // the tokens themselves.
                html.Replace(_SWF_URL, swfURL);
                html.Replace(_POPUP_URL, popupURL);
                html.Replace(_WIDTH, width);
                html.Replace(_HEIGHT, height);
                html.Replace(_LANGUAGE, language);
                html.Replace(_MAP_URL, mapURL);
                // ShowFreeTrial reflects the free-trial XML only because RenderContents calls
                // resolveFreeTrial before this method.
                html.Replace(_SHOW_FREE_TRIAL, ShowFreeTrial == true ? cTrue : "false");
                html.Replace(_SHOW_FREE_TRIAL_URL, _showFreeTrialURL);
                html.Replace(_ERROR_MESSAGE, error_noMindMapUrl);
                html.Replace(_REQUIRES_FLASH_10_, error_needAdobePlayer);
                html.Replace(_ALERT_MESSAGE_, error_invalidMindMapUrl);
                html.Replace(_EDITABLE_PLAYER_MODE, playerMode);
                html.Replace(_MAP_READ_ONLY, readOnly);
                html.Replace(_SOURCE_URL, documentLibrarySourceURL);
                html.Replace(_SAVE_URL, saveUrl);
                html.Replace(_TASK_SVC_URL, Common.GetServiceUrl());
                html.Replace(_FOCUS_TOPIC_ID, sFocusTopicID);
                html.Replace(_SEARCH_TOPIC_TITLE, SearchTopicTitle);
                html.Replace(_FULL_WEB_URL, SPContext.Current.Web.Url);
                html.Replace(_ELNEREX_LAYOUTS_PATH, Common.ELNEREX_LAYOUTS_PATH);
                html.Replace(_ELNEREX_VTIBIN_PATH, Common.ELNEREX_VTIBIN_PATH);
                // bool.ToString gives "True" or "False"; lower-casing turns it into a valid script
                // literal, which the templates place unquoted.
                html.Replace(_COMPATIBILITY_LEVEL, CompatibilityLevel.ToString().ToLower());
                return html.ToString();
            }
        }

        private string GetMapUrl(string MapUrl)
        {
            using (SPMonitoredScope monitoredScope = new SPMonitoredScope("Elnerex WebPart GetMapUrl"))
            {                
                try
                {
                    Uri MapUri;
                    // Resolves the value against the current request URL. Absolute URLs stay as
                    // they are, "/Docs/m.mmap" keeps only the host, and "Docs/m.mmap" on page
                    // "/sites/a/Pages/p.aspx" becomes "/sites/a/Pages/Docs/m.mmap" on the same
                    // host. If TryCreate fails, MapUri is null and the next line throws, and the
                    // catch rethrows to the caller.
                    Uri.TryCreate(System.Web.HttpContext.Current.Request.Url, MapUrl, out MapUri);
                    MapUrl = MapUri.ToString();

                    if (IsDebug)
                    {
                        // The resolved URL is written into the response as is, ahead of the web
                        // part's output.
                        System.Web.HttpContext.Current.Response.Write("Map Url:" + MapUrl + "<br/>");
                    }
                    return MapUrl;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
    }
}
