/*
 * Renders a web part that hosts a SWF mind-map player for a map file stored in SharePoint, and
 * guards edit access to that file. OnInit copies the query string into parsedQueryStringDict and
 * resolves the target SPFile. In edit mode it also applies the license and checks checkout and
 * lock state, recording the outcome in reDirectAction, checkOutErrorMessage and lockFile.
 * CreateChildControls falls back to the shared DefaultMapUrl property when no map is named, and
 * registers the client scripts the player calls into. RenderContents then either fills an HTML
 * template by replacing its $NAME$ placeholders, or writes a script that alerts and redirects,
 * reading the state that the earlier page events left behind.
 */
using System;
using System.Xml;
using System.Reflection;
using System.Diagnostics;
using System.Web.UI;
using System.Text;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

using System.Collections.Generic;
using System.Web.Caching;
using System.Web.Hosting;
using System.IO;


using System.Web;

namespace Elnerex.SharePoint.ConnectSP
{
    /// <summary>
    /// A web part is built anew for each page request, and several field initializers below read
    /// HttpContext.Current, so an instance can only be constructed while a request is being served.
    /// </summary>
    public class ConnectSPWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        #region Private fields
        private const string _ascxPath = @"~/_CONTROLTEMPLATES/Elnerex.SharePoint.ViewMap/ElnerexViewMapWebPart/ElnerexViewMapUserControl.ascx";
        /// <summary>
        /// Extensions accepted by pass(). The URL's extension is lowercased before the comparison,
        /// so these entries must stay lowercase and ".MMAP" still matches.
        /// </summary>
        private static readonly List<string> _extensions = new List<string>() { ".mmap", ".xmmap", ".mmat", ".xmmat", ".mmas", ".xmmas", ".xml" };
        /// <summary>
        /// Appended to the current web URL in RenderContents to give the save address passed to the
        /// player.
        /// </summary>
        private const string savePathUrl = "/_layouts/15/Elnerex/MapShareForm.aspx";
        /// <summary>
        /// Server-relative folder for the player SWF, the popup page, FreeTrial.xml, blank.mmap and
        /// the default map files. RenderContents appends it to the web URL, and resolveFreeTrial
        /// maps it to a disk path.
        /// </summary>
        private const string cSWFLocation = "/_layouts/15/Elnerex/swf/";
        private const string cDefaultMapFile = "DefaultMap";
        private const string cFreeTrialFile = "FreeTrial.xml";
        // XML nodes
        private const string cVisible = "Visible";
        /// <summary>
        /// Together with cVisible, these name the child elements under the root of FreeTrial.xml.
        /// cTrue is compared against the lowercased Visible text and is also written into the
        /// templates as a JavaScript boolean string.
        /// </summary>
        private const string cURL = "URL";
        private const string cTrue = "true";

        /// <summary>
        /// Filled from ConnectSPLicense.GetFlags, which is called only in edit mode, so it stays
        /// false for plain viewing. It is written unquoted into the templates as a JavaScript
        /// boolean.
        /// </summary>
        private bool CompatibilityLevel = false;
        /// <summary>
        /// Localized once per instance and injected into the template's searchTopicTitle variable.
        /// </summary>
        private string SearchTopicTitle = Localization.GetResourceString("SearchTopicTitle");
        /// <summary>
        /// True when the request carries any debug value; the Request indexer looks through query
        /// string, form, cookies and server variables. GetMapUrl then echoes the resolved map URL
        /// into the response.
        /// </summary>
        private bool IsDebug = (HttpContext.Current.Request["debug"] != null);
        /// <summary>
        /// Backing field for DefaultMapUrl. Null means no default is configured, and RenderContents
        /// then falls back to blank.mmap.
        /// </summary>
        private string _defaultMapUrl = null;
        private string _pageTitle = "";
        /// <summary>
        /// Default free-trial settings, overwritten by resolveFreeTrial when FreeTrial.xml supplies
        /// Visible or URL elements.
        /// </summary>
        private bool _showFreeTrial = true;
        private string _showFreeTrialURL = @"http://trial.example/MMWinTrial/en";
        /// <summary>
        /// Text alerted to the user by RenderContents; empty means no alert. It is set by the
        /// license and checkout checks in OnInit.
        /// </summary>
        private string checkOutErrorMessage = string.Empty;
        /// <summary>
        /// Set in OnInit when an editable file needs no forced checkout. It makes embedMMViewerHTML
        /// choose the template that locks the map from the browser over WebDAV.
        /// </summary>
        private bool lockFile = false;

        /// <summary>
        /// Outcome of the edit checks. Continue renders the player, BlockAccess sends the browser
        /// back to the Source URL, and ReOpenAsReadOnly reloads this page without the Mode
        /// parameter.
        /// </summary>
        private enum RedirectAction { Continue, BlockAccess, ReOpenAsReadOnly };
        private RedirectAction reDirectAction = RedirectAction.Continue;

        /// <summary>
        /// Map being shown, set in OnInit from mindMapUrl or in CreateChildControls from
        /// DefaultMapUrl. Null at render time means no map was specified.
        /// </summary>
        private SPFile file = null;

        /// <summary>
        /// Copy of the query string with a stray "amp;" prefix stripped from keys and values
        /// trimmed; all later logic reads this instead of Request.QueryString. The default comparer
        /// is case-sensitive, so a key "mindmapurl" is not found as "mindMapUrl".
        /// </summary>
        private Dictionary<string, string> parsedQueryStringDict = new Dictionary<string, string>();
        #endregion

        #region HTML Constants
        /// <summary>
        /// Placeholder tokens replaced by embedMMViewerHTML. Each is wrapped in dollar signs, so
        /// $SHOW_FREE_TRIAL$ never matches inside $SHOW_FREE_TRIAL_URL$, and the order of the
        /// replacements does not matter.
        /// </summary>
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
        #endregion HTML Constants

        #region HTML Embed
        private const string _version = "2.0.101.0";

        /// <summary>
        /// File name under cSWFLocation that RenderContents uses when no map is requested and no
        /// DefaultMapUrl is set.
        /// </summary>
        private const string BLANK_MAP = @"blank.mmap";

        /**
        * Embed mind viewer html template
        */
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
        /// Same page as EMBED_MMVIEWER_HTML, preceded by a script that opens $MAP_URL$ through the
        /// WebDAV client script and takes an exclusive lock for 15 * 60 seconds. The lock is
        /// renewed every 180000 ms (three minutes, well inside the timeout) and released on page
        /// unload. Both templates use jQuery, splC, spl and mindManagerWebPart, and queue
        /// LoadConnectSPWebPart on SharePoint's _spBodyOnLoadFunctionNames. The hidden anchors
        /// carry the URLs so a proxy-supplied DanaUrl function can rewrite them.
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

        /**
        * Embed error html template
        */
        private const string EMBED_ERROR_HTML = @"
                <div style=""vertical-align: baseline;  
	                font-family: inherit;  
	                font-style: inherit;  
	                font-size: 100%;  
	                border: none;  
	                height: 58px;
	                width: 100%;
	                padding: 0; 	                 
	                margin: 1,1,1,1;
	                background-image: url(/_layouts/15/Elnerex/images/bgViewer.jpg);
	                background-repeat: repeat-x;"">
                <img src=""/_layouts/15/Elnerex/images/logoViewer.gif"" width=""268"" height=""58"" border=""0"" />
                </div>
                <!-- 'the 'flashcontent' div is replaced with the appropriate object embed html by swfobject.  If it fails, the div text below is displayed-->
                <div id=""flashcontent"">$REQUIRES_FLASH_10$</div>

                <script  type=""text/javascript"">
                    var fullWebUrl = ""$FULL_WEB_URL$"";
                    var searchTopicTitle = ""$SEARCH_TOPIC_TITLE$"";
                    var mjLayoutsPath = ""$ELNEREX_LAYOUTS_PATH$"";   
                    splC.mjLayouts = ""$ELNEREX_LAYOUTS_PATH$"";   
                    splC.mjVtiBin = ""$ELNEREX_VTIBIN_PATH$""; 
                    spl.markTopicsReadOnlyForMM = $COMPATIBILITY_LEVEL$; 
                    function LoadConnectSPWebPart(){
                        mindManagerWebPart.launchPlayer(""$SWF_URL$"", ""$POPUP_URL$"", ""100%"", ""100%"", ""$LANGUAGE$"", ""$MAP_URL$"", ""$SHOW_FREE_TRIAL$"", ""$SHOW_FREE_TRIAL_URL$"", """", ""$SAVE_URL$"");                    
                    }
                    _spBodyOnLoadFunctionNames.push('LoadConnectSPWebPart');   

                    window.alert(""$ALERT_MESSAGE$"");
                </script>";
        #endregion

        #region Public properties

        /// <summary>
        /// Shows the product version of the assembly file on disk in the tool pane. The setter
        /// discards input, so the displayed value always comes from the file.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared), LocalizedCategory("ConnectSP_Player_Properties"), WebBrowsable(true), LocalizedWebDisplayName("WebPart_Version"), LocalizedWebDescription("WebPart_Version_Description")]
        public string Version
        {
            get
            {
                // SPMonitoredScope times the enclosed block for SharePoint's developer dashboard
                // and ULS logs; the same wrapper appears in the other members.
                using (new SPMonitoredScope("Elnerex WebPart get_Version"))
                {
                    Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(asm.Location);

                    return fvi.ProductVersion;
                }
            }
            set
            {
            }
        }

        /// <summary>
        /// Shared-scope map address set in the tool pane. It is used only when the query string has
        /// no mindMapUrl, and it may be absolute or relative to the current page, since GetMapUrl
        /// resolves it against the request URL.
        /// </summary>
        [
        LocalizedCategory("ConnectSP_Player_Properties"),  // Must be before Personalizable for proper ordering on asmx webpart property page
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(true),
        LocalizedWebDisplayName("MindMap_Url"),
        LocalizedWebDescription("MindMap_Url_Description")
        ]
        public string DefaultMapUrl
        {
            get
            {
                return _defaultMapUrl;
            }
            set
            {
                _defaultMapUrl = value;
            }
        }

        /// <summary>
        /// Set during OnInit from the file's Title, or from its Name when the Title is empty.
        /// </summary>
        public string PageTitle
        {
            get
            {
                return _pageTitle;
            }
            set
            {
                _pageTitle = value;
            }
        }

        /// <summary>
        /// Together with ShowFreeTrialURL, this reflects FreeTrial.xml only after resolveFreeTrial
        /// has run during RenderContents; before that both return the field defaults.
        /// </summary>
        public bool ShowFreeTrial
        {
            get
            {
                return _showFreeTrial;
            }
        }

        public string ShowFreeTrialURL
        {
            get
            {
                return _showFreeTrialURL;
            }
        }
        #endregion

        #region Public methods/overrides
        /// <summary>
        /// Runs before CreateChildControls and RenderContents and decides what they will do.
        /// Without mindMapUrl it only fills parsedQueryStringDict. With it, it resolves the SPFile;
        /// for Mode=edit it also runs the license and checkout checks that set reDirectAction,
        /// checkOutErrorMessage and lockFile.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Asks the browser to keep IE8 document mode; only user agents containing the exact
            // token "MSIE 8.0;" get this header.
            if (this.Page.Request.UserAgent.IndexOf("MSIE 8.0;") >= 0)
            {
                this.Page.Response.AppendHeader("X-UA-Compatible", "IE=8");
            }

            // A link whose ampersands were HTML-encoded arrives with keys such as "amp;Mode", and
            // removing "amp;" restores "Mode". Dictionary.Add throws if two keys end up equal
            // after this step, for example when both Mode and amp;Mode are present.
            foreach (string key in this.Page.Request.QueryString.Keys)
            {
                // Skips null keys, which ASP.NET reports for query segments that have no equals
                // sign.
                if (!string.IsNullOrEmpty(key))
                    parsedQueryStringDict.Add(key.Replace("amp;", string.Empty), this.Page.Request.QueryString[key].Trim());
            }

            if (parsedQueryStringDict.ContainsKey("mindMapUrl"))
            {
                //If ItemId and ListId params exist, find the Item in SharePoint and get its URL.
                //If not let it be.
                if (parsedQueryStringDict.ContainsKey("ItemId") && parsedQueryStringDict.ContainsKey("ListId"))
                {
                    // When ItemId and ListId are both present, the item's URL is looked up in the
                    // current web and replaces mindMapUrl's own value. Malformed values throw from
                    // int.Parse or the Guid constructor, and nothing in OnInit catches that.
                    int itemId = int.Parse(parsedQueryStringDict["ItemId"]);
                    Guid listId = new Guid(parsedQueryStringDict["ListId"]);

                    // Item.Url is relative to the web, so it is joined to the web's
                    // server-relative URL: /sites/a plus Docs/Plan.mmap gives
                    // /sites/a/Docs/Plan.mmap.
                    string itemUrl = SPUrlUtility.CombineUrl(SPContext.Current.Web.ServerRelativeUrl, SPContext.Current.Web.Lists[listId].GetItemById(itemId).Url);

                    // Remove followed by Add replaces the value, which is stored escaped
                    // (/sites/a/Docs/Plan.mmap becomes %2Fsites%2Fa%2FDocs%2FPlan.mmap). The
                    // unescape below and the read-only redirect then treat it like an escaped
                    // parameter.
                    parsedQueryStringDict.Remove("mindMapUrl");
                    parsedQueryStringDict.Add("mindMapUrl", Uri.EscapeDataString(itemUrl));
                }
                // ASP.NET has already URL-decoded the query value, and this decodes it once more,
                // so both a plain path and an escaped one resolve to the same server-relative
                // path.
                string mapPath = Uri.UnescapeDataString(parsedQueryStringDict["mindMapUrl"]);

                // GetFile returns an SPFile object even for a missing path. Exists is tested below
                // and again in RenderContents, which shows the cannot-load message.
                file = SPContext.Current.Web.GetFile(mapPath);

                if (file.Exists)
                {
                    PageTitle = file.Title;
                    if (string.IsNullOrEmpty(file.Title))
                        PageTitle = file.Name;

                    if (parsedQueryStringDict.ContainsKey("Mode"))
                    {
                        // Mode is compared case-insensitively, so Edit also counts. Only this
                        // value triggers the license and checkout checks; every other mode leaves
                        // reDirectAction at Continue.
                        if (parsedQueryStringDict["Mode"].ToLower() == "edit")
                        {
                            try
                            {
                                // ApplyLicense reports license problems by throwing SPException,
                                // and the catch below reads its ErrorCode.
                                ConnectSPLicense.ApplyLicense(SPContext.Current.Web.CurrentUser, SPContext.Current.Web);
                                bool checkinflag = true;
                                bool checkoutflag = true;
                                // On success, only CompatibilityLevel is carried forward to
                                // rendering.
                                ConnectSPLicense.GetFlags(out checkinflag, out checkoutflag, out CompatibilityLevel);
                            }
                            catch (SPException spe)
                            {
                                // The license message becomes the user alert by default. It is
                                // cleared in three cases: CheckoutFlagOnly with the checkout flag
                                // off, any other code with the checkin flag off, and
                                // CheckinAndCheckoutFlagS.
                                checkOutErrorMessage = spe.Message;
                                bool checkinflag = true;
                                bool checkoutflag = true;
                                ConnectSPLicense.GetFlags(out checkinflag, out checkoutflag, out CompatibilityLevel);

                                if ((spe.ErrorCode.Equals((int)LicenseRetCode.CheckoutFlagOnly)) && (!checkoutflag))
                                    checkOutErrorMessage = string.Empty;
                                else if ((!spe.ErrorCode.Equals((int)LicenseRetCode.CheckoutFlagOnly)) && (!checkinflag))
                                    checkOutErrorMessage = string.Empty;
                                else if (spe.ErrorCode.Equals((int)LicenseRetCode.CheckinAndCheckoutFlagS))
                                    checkOutErrorMessage = string.Empty;

                                // Whatever the message, the codes CheckoutFlagOnly,
                                // CheckinAndCheckoutFlagS and NoLicenseInstalled send the user
                                // back to a read-only view. Any other code continues with the
                                // checkout checks below.
                                reDirectAction = RedirectAction.Continue;
                                if ((spe.ErrorCode.Equals((int)LicenseRetCode.CheckoutFlagOnly))
                                    || (spe.ErrorCode.Equals((int)LicenseRetCode.CheckinAndCheckoutFlagS))
                                    || (spe.ErrorCode.Equals((int)LicenseRetCode.NoLicenseInstalled)))
                                    reDirectAction = RedirectAction.ReOpenAsReadOnly;

                                // When Common.THROW_ERR is set, the exception propagates and the
                                // page fails instead of carrying on.
                                if (Common.THROW_ERR)
                                    throw;
                            }
                            catch (System.Threading.ThreadAbortException ex)
                            {
                                // Logged under MAP_OPEN_ERROR_EVENTID and traced. The runtime
                                // re-raises a ThreadAbortException at the end of its catch block
                                // even without throw, so the checkout checks below do not run in
                                // that case.
                                EventProvider.WriteError(
                                    "Thread abort exception: " + "Map '{0}' cannot be opened by {1}. Details below.\r\n{2}"
                                        .Replace("{0}", this.DefaultMapUrl)
                                        .Replace("{1}", ex.ToString())
                                    , LogMessages.MAP_OPEN_ERROR_EVENTID
                                );
                                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);

                                if (Common.THROW_ERR)
                                    throw;
                            }
                            catch (Exception ex)
                            {
                                // Any other failure is logged and traced. Unless THROW_ERR
                                // rethrows, the checks below continue with reDirectAction still at
                                // Continue.
                                EventProvider.WriteError(
                                    "Map '{0}' cannot be opened by {1}. Details below.\r\n{2}"
                                        .Replace("{0}", this.DefaultMapUrl)
                                        .Replace("{1}", ex.ToString())
                                    , LogMessages.MAP_OPEN_ERROR_EVENTID
                                );
                                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);

                                if (Common.THROW_ERR)
                                    throw;
                            }
                            // Checkout checks run only while no license outcome has asked for a
                            // read-only reopen.
                            if (reDirectAction == RedirectAction.Continue)
                            {
                                // Checkout rules apply only to files in document libraries. A file
                                // in any other kind of list opens for edit with no lock and no
                                // message.
                                if (file.Item.ParentList is SPDocumentLibrary)
                                {
                                    SPDocumentLibrary library = file.Item.ParentList as SPDocumentLibrary;

                                    // A long-term checkout (offline included) held by another user
                                    // blocks editing entirely; a checkout held by the current user
                                    // lets them edit.
                                    if (file.CheckOutStatus == SPFile.SPCheckOutStatus.LongTerm || file.CheckOutStatus == SPFile.SPCheckOutStatus.LongTermOffline)
                                    {
                                        // The item has already been checked out.
                                        SPUser checkedOutByUser = null;
                                        try
                                        {
                                            checkedOutByUser = file.CheckedOutBy;
                                        }
                                        catch { /* Account for scenario where file is actually not checked out at all */ }
                                        // Two users count as the same when either their login
                                        // names match or their user tokens compare equal.
                                        if (!SPContext.Current.Web.CurrentUser.LoginName.Equals(checkedOutByUser.LoginName) &&
                                            !SPContext.Current.Web.CurrentUser.UserToken.CompareUser(checkedOutByUser.UserToken))
                                        {
                                            // It has been checked out by another user.
                                            checkOutErrorMessage = Localization.GetResourceString("Message_Popup_CheckedOutByOtherUser");
                                            reDirectAction = RedirectAction.BlockAccess;
                                        }
                                    }
                                    else if (file.CheckOutStatus == SPFile.SPCheckOutStatus.ShortTerm)
                                    {
                                        SPUser lockedForEditingUser = file.CheckedOutBy;

                                        // A short-term checkout is SharePoint's edit lock. When
                                        // another user holds it, the map reopens read-only and the
                                        // alert names the file and that user.
                                        if (!SPContext.Current.Web.CurrentUser.LoginName.Equals(lockedForEditingUser.LoginName) &&
                                            !SPContext.Current.Web.CurrentUser.UserToken.CompareUser(lockedForEditingUser.UserToken))
                                        {
                                            // It has been locked for editing by another user
                                            checkOutErrorMessage = string.Format(Localization.GetResourceString("Message_Popup_LockedForEditingByOtherUser"), file.Name, lockedForEditingUser.Name);
                                            reDirectAction = RedirectAction.ReOpenAsReadOnly;
                                        }
                                    }
                                    else if (library.ForceCheckout)
                                    {
                                        // Reached only for a library that forces checkout, holding
                                        // a file that has neither a long-term nor a short-term
                                        // checkout.
                                        SPUser user = null;

                                        // For forced checkout, check if it's already checked out.
                                        // file.CheckedOutBy may throw exception if file is not already checked out -- account for this
                                        try { user = file.CheckedOutBy; }
                                        catch { /* Account for scenario where file is actually not checked out at all */ }

                                        // After trying to check the file out to the current user,
                                        // the action is set to BlockAccess whether or not that
                                        // succeeds. Rendering then alerts if a message is set and
                                        // returns to the Source URL instead of showing the player
                                        // in this request.
                                        if (user == null)
                                        {
                                            try
                                            {
                                                //The file has not been checked out, check it out now.
                                                try
                                                {
                                                    // AllowUnsafeUpdates lets SharePoint accept the
                                                    // change during a GET request. The finally block
                                                    // turns it off again even if the checkout throws.
                                                    file.Item.Web.AllowUnsafeUpdates = true;
                                                    // The first argument false requests a checkout on
                                                    // the server rather than to a local copy.
                                                    file.CheckOut(false, DateTime.Now.ToString());
                                                    file.Update();
                                                }
                                                catch
                                                {
                                                    // Any checkout failure becomes a localized alert
                                                    // asking the user to check the file out first.
                                                    checkOutErrorMessage = Localization.GetResourceString("Message_Popup_CheckOutFirst");
                                                }
                                            }
                                            finally
                                            {
                                                file.Item.Web.AllowUnsafeUpdates = false;
                                            }

                                            reDirectAction = RedirectAction.BlockAccess;
                                        }
                                    }
                                    else
                                    {
                                        // Without forced checkout, the file is updated under
                                        // AllowUnsafeUpdates and failures are ignored. lockFile
                                        // then makes the rendered page take a WebDAV lock instead
                                        // of a checkout.
                                        try
                                        {
                                            file.Item.Web.AllowUnsafeUpdates = true;
                                            file.Update();
                                        }
                                        catch
                                        {
                                        }
                                        finally
                                        {
                                            file.Item.Web.AllowUnsafeUpdates = false;
                                        }
                                        lockFile = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the target file when the query string names no map, then registers the scripts
        /// and the stylesheet that the player templates call into. Registration happens only when
        /// the player will actually be rendered, that is, reDirectAction is Continue and a file was
        /// found.
        /// </summary>
        protected override void CreateChildControls()
        {
            using (new SPMonitoredScope("Elnerex WebPart Loads"))
            {
                if (!parsedQueryStringDict.ContainsKey("mindMapUrl"))
                {
                    // A null or empty DefaultMapUrl leaves file null, and RenderContents then
                    // reports that no map was specified.
                    if (!string.IsNullOrEmpty(DefaultMapUrl))
                    {
                        try
                        {
                            // GetMapUrl turns a relative setting into an absolute URL, which the
                            // SPSite constructor needs to locate the site collection.
                            string sWebUrl = GetMapUrl(DefaultMapUrl);

                            using (SPSite site = new SPSite(sWebUrl))
                            {
                                using (SPWeb web = site.OpenWeb())
                                {
                                    // The file is fetched again through the current context web by
                                    // its server-relative URL, so the SPFile stays usable after
                                    // the using blocks dispose the site and web opened here.
                                    file = SPContext.Current.Web.GetFile(web.GetFile(sWebUrl).ServerRelativeUrl);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            EventProvider.WriteError(
                                "Map '{0}' cannot be opened by {1}. Details below.\r\n{2}"
                                    .Replace("{0}", this.DefaultMapUrl)
                                    .Replace("{1}", ex.ToString())
                                , LogMessages.MAP_OPEN_ERROR_EVENTID
                            );
                            Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                            if (Common.THROW_ERR)
                                throw;
                        }
                    }
                }

                if (reDirectAction == RedirectAction.Continue && file != null)
                {
                    // Includes are keyed, so several instances of this web part on one page
                    // register each script only once. They are emitted in registration order,
                    // which puts jQuery ahead of the libraries and template code that use $.
                    this.Page.ClientScript.RegisterClientScriptInclude("jquery.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/15/Elnerex/lib/jQuery/js/jquery.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("jquery-ui.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/15/Elnerex/lib/jQuery/js/jquery-ui.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("jquery-ui-i18n.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/15/Elnerex/lib/jQuery/js/jquery-ui-i18n.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("jquery.jstree.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/15/Elnerex/lib/jsTree/jquery.jstree.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("json2.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/15/Elnerex/lib/json2.js"));
                    
                    // jQuery UI theme stylesheet, added through SharePoint's CssRegistration
                    // control.
                    this.Controls.Add(new CssRegistration()
                    {
                        Name = "/_layouts/15/Elnerex/lib/jQuery/css/theme/jquery-ui.css"
                    });

                    this.Page.ClientScript.RegisterClientScriptInclude("api.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/15/Elnerex/scripts/swf/ext/api.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("mmwAPI.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/15/Elnerex/scripts/swf/mmwAPI.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("mmwKeyHandling.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/15/Elnerex/scripts/swf/mmwKeyHandling.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("mmwUtilities.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/15/Elnerex/scripts/swf/mmwUtilities.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("swfmacmousewheel.js", SPContext.Current.Web.Url + "/_layouts/15/Elnerex/scripts/swf/swfmacmousewheel.js");
                    this.Page.ClientScript.RegisterClientScriptInclude("swfobject.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/15/Elnerex/scripts/swf/swfobject.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("version.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/15/Elnerex/scripts/swf/version.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("automation.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/15/Elnerex/scripts/swf/test/automation.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("mmwWebPartUtilities.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/15/Elnerex/scripts/swf/mmwWebPartUtilities.js"));
                    // WebDAV client library used by EMBED_MMVIEWER_HTML_WITH_LOCK to lock the map
                    // from the browser.
                    this.Page.ClientScript.RegisterClientScriptInclude("ITHitWebDAVClient.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/15/Elnerex/lib/WebDav/ITHitWebDAVClient.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("splCommon.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/15/Elnerex/scripts/splCommon.js"));
                    this.Page.ClientScript.RegisterClientScriptInclude("spLinker.js", this.ResolveClientUrl(SPContext.Current.Web.Url + "/_layouts/15/Elnerex/scripts/spLinker.js"));
                }
            }
        }

        /// <summary>
        /// Reads the Visible and URL elements of FreeTrial.xml in the player folder into
        /// _showFreeTrial and _showFreeTrialURL. Missing elements keep the defaults. A missing or
        /// malformed file is traced and also keeps the defaults, unless THROW_ERR rethrows.
        /// </summary>
        private void resolveFreeTrial()
        {
            using (new SPMonitoredScope("Elnerex WebPart Resolve Free Trial"))
            {
                try
                {
                    // MapPath turns the virtual path under the layouts folder into a physical path
                    // on the web server.
                    string swffreetrialtemplate = Context.Request.MapPath(cSWFLocation + cFreeTrialFile);
                    XmlDocument xmlDocFreeTrialValues = new XmlDocument();
                    // With no resolver, Load does not fetch external DTDs or entities that the
                    // file references.
                    xmlDocFreeTrialValues.XmlResolver = null;
                    xmlDocFreeTrialValues.Load(swffreetrialtemplate);

                    //parse the xml doc

                    XmlElement visibleNode = xmlDocFreeTrialValues.DocumentElement[ConnectSPWebPart.cVisible];
                    XmlElement urlNode = xmlDocFreeTrialValues.DocumentElement[ConnectSPWebPart.cURL];

                    // Visible counts as true only when its whole text is "true" in any letter
                    // case, such as "True". Anything else, including " true" with a space or
                    // "yes", hides the trial link.
                    if (visibleNode != null) _showFreeTrial = visibleNode.InnerText.ToLowerInvariant() == ConnectSPWebPart.cTrue;
                    if (urlNode != null) _showFreeTrialURL = urlNode.InnerText;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                    Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);

                    if (Common.THROW_ERR)
                        throw;
                }
            }
        }

        /// <summary>
        /// Writes one of five outputs: a no-map message, a cannot-load message, the filled player
        /// template, a read-only reload script, or a block-and-return script. BlockAccess and
        /// ReOpenAsReadOnly can only come from the edit checks in OnInit.
        /// </summary>
        protected override void RenderContents(System.Web.UI.HtmlTextWriter writer)
        {
            using (new SPMonitoredScope("Elnerex WebPart RenderContents"))
            {
                if (file == null)
                {
                    writer.Write(Localization.GetResourceString("WebPart_Error_NoMapSpecified"));
                }
                else if (!file.Exists)
                {
                    writer.Write(Localization.GetResourceString("WebPart_Error_CannotLoadMap"));
                }
                else
                    if (RedirectAction.Continue == reDirectAction)
                    {
                        // Runs at render time, so this request's template gets the current
                        // free-trial values.
                        resolveFreeTrial();

                        // A web part with no explicit width or height gets 100% for that
                        // dimension.
                        string width = base.Width.Length == 0 ? "100%" : base.Width;
                        string height = base.Height.Length == 0 ? "100%" : base.Height;

                        string swfURL = SPContext.Current.Web.Url + cSWFLocation + "MindManager.swf";
                        string popupURL = SPContext.Current.Web.Url + cSWFLocation + "MindManagerViewerPopup.html";
                        string language = Localization.GetLanguageGeneral();

                        string editableplayerMode = "false";
                        string readOnly = "false";
                        string mapFileUrl = string.Empty;
                        string srcFileUrl = string.Empty;

                        // Without mindMapUrl, the player shows the configured default or the blank
                        // map and is not editable. With it, the player is editable and read-only
                        // mode is decided from Mode.
                        if (!parsedQueryStringDict.ContainsKey("mindMapUrl"))
                        {
                            //inital load without item to edit in player
                            if (this._defaultMapUrl == null)
                                mapFileUrl = SPContext.Current.Web.Url + cSWFLocation + BLANK_MAP;
                            else
                                mapFileUrl = GetMapUrl(_defaultMapUrl);
                        }
                        else
                        {
                            //load file to edit in player
                            editableplayerMode = ConnectSPWebPart.cTrue;
                            // file.Url is relative to its web, so the current web's URL is put in
                            // front of it.
                            mapFileUrl = SPContext.Current.Web.Url + "/" + file.Url;

                            // Source is handed to the player unchanged as the return address.
                            srcFileUrl = parsedQueryStringDict.ContainsKey("Source") ? parsedQueryStringDict["Source"] : string.Empty;
                            //readOnly has precedence over view
                            if (parsedQueryStringDict.ContainsKey("Mode"))
                            {
                                // Mode=edit in any case gives readOnly false; any other Mode, or
                                // no Mode at all, gives true.
                                if (parsedQueryStringDict["Mode"].ToLower() == "edit")
                                    readOnly = "false";
                                else
                                    readOnly = ConnectSPWebPart.cTrue;
                            }
                            else
                            {
                                readOnly = ConnectSPWebPart.cTrue;
                            }
                        }

                        // Escaped once here, before being placed inside the double-quoted
                        // JavaScript string below.
                        checkOutErrorMessage = Common.EscapeString(checkOutErrorMessage);

                        string saveUrl = SPContext.Current.Web.Url + savePathUrl;

                        // An optional topicId parameter becomes the page's focusTopicID value.
                        string focusTopicID = "";
                        if (parsedQueryStringDict.ContainsKey("topicId"))
                        {
                            focusTopicID = parsedQueryStringDict["topicId"];
                        }

                        string strPlayer = embedMMViewerHTML(swfURL, popupURL, width, height, language, mapFileUrl, editableplayerMode, readOnly, srcFileUrl, saveUrl, focusTopicID);
                        // A non-empty message is exposed as the global ErrorMessage ahead of the
                        // player markup. The message does not stop the player from loading.
                        if (string.IsNullOrEmpty(checkOutErrorMessage))
                            writer.Write(strPlayer);
                        else
                            writer.Write("<script lang='javascript'>var ErrorMessage = \"" + checkOutErrorMessage + "\"; </script>" + strPlayer);
                    }
                    else if (RedirectAction.ReOpenAsReadOnly == reDirectAction)
                    {
                        // Reloads this page with only mindMapUrl and Source, dropping Mode, so the
                        // next request skips the edit checks and RenderContents sets readOnly to
                        // true. The value comes from the dictionary, so after an ItemId lookup it
                        // is the escaped item path.
                        string srcFileUrl = parsedQueryStringDict.ContainsKey("Source") ? parsedQueryStringDict["Source"] : string.Empty;
                        string mapFileUrl = parsedQueryStringDict["mindMapUrl"];

                        writer.Write("<script lang='javascript'>");
                        if (!string.IsNullOrEmpty(checkOutErrorMessage))
                            writer.Write("alert(\"" + Common.EscapeString(checkOutErrorMessage) + "\"); ");

                        writer.Write("location.href =\"" + SPContext.Current.Web.Url + SPEncode.HtmlEncode(this.Page.Request.Url.AbsolutePath) + "?mindMapUrl=" + HttpUtility.JavaScriptStringEncode(mapFileUrl) + "&Source=" + HttpUtility.JavaScriptStringEncode(srcFileUrl) + "\";</script>");
                    }
                    else if (RedirectAction.BlockAccess == reDirectAction)
                    {
                        // Sends the browser back to the Source parameter, or to an empty URL when
                        // Source is absent.
                        string srcFileUrl = parsedQueryStringDict.ContainsKey("Source") ? parsedQueryStringDict["Source"] : string.Empty;
                        writer.Write("<script lang='javascript'>");
                        if (!string.IsNullOrEmpty(checkOutErrorMessage))
                            writer.Write("alert(\"" + Common.EscapeString(checkOutErrorMessage) + "\");");
                        writer.Write("location.href ='" + HttpUtility.JavaScriptStringEncode(srcFileUrl) + "';</script>");
                    }
            }
        }

        #endregion
        #region Private methods
        /// <summary>
        /// True when the URL's lowercased extension is in _extensions. For example, Plan.MMAP gives
        /// .mmap and passes, while Plan.docx, or a name with no extension, gives a value that
        /// matches nothing.
        /// </summary>
        private bool pass(string url)
        {
            using (new SPMonitoredScope("Elnerex WebPart pass()"))
            {
                return _extensions.FindAll(c => c.Equals(System.IO.Path.GetExtension(url).ToLowerInvariant())).Count > 0;
            }
        }

        /// <summary>
        /// Builds a server-relative path to a language-specific default map, with no web URL in
        /// front. For the English (US) language the result is cSWFLocation + DefaultMap.xml; for a
        /// language code such as fr it is cSWFLocation + DefaultMap.fr.xml.
        /// </summary>
        private string buildDefaultMapURL()
        {
            using (new SPMonitoredScope("Elnerex WebPart buildDefaultMapURL"))
            {
                string url = cSWFLocation + cDefaultMapFile;
                string lang = Localization.GetLanguageSpecific();
                if (lang != Localization.cEnglishUS)
                    url += "." + lang;
                url += ".xml";

                return url;
            }
        }

        /**
         * Embed html
         */
        private string embedMMViewerHTML(string swfURL, string popupURL, string width, string height, string language, string mapURL, string playerMode, string readOnly, string documentLibrarySourceURL, string saveUrl, string sFocusTopicID)
        {
            // Picks a template, then fills every placeholder. An empty map URL gets the default
            // map with the normal or lock template, and a known extension keeps the given URL with
            // that template. Any other URL gets the default map: site administrators receive
            // EMBED_ERROR_HTML, which also alerts about the invalid URL, and other users get the
            // normal or lock template.
            using (new SPMonitoredScope("Elnerex WebPart embedMMViewerHTML"))
            {
                StringBuilder html = null;

                //if mapURL is null or not a map type, use default map and send error message
                if (mapURL == null || mapURL.Length == 0)
                {
                    mapURL = buildDefaultMapURL();
                    html = new StringBuilder(lockFile ? EMBED_MMVIEWER_HTML_WITH_LOCK : EMBED_MMVIEWER_HTML); //no valid map URL specified						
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


                // Localized texts for the $ERROR_MESSAGE$, $REQUIRES_FLASH_10$ and $ALERT_MESSAGE$
                // tokens; the last appears only in the error template.
                string errorMessage = Localization.GetResourceString("Message_NoMindMapUrl");
                string requireFlash = Localization.GetResourceString("Message_NeedAdobePlayer");
                string alertMessage = Localization.GetResourceString("Message_InvalidMindMapUrl");

                // StringBuilder.Replace changes every occurrence, so a token used in several
                // places, such as $MAP_URL$ in both the script and a hidden anchor, is filled
                // everywhere. Tokens absent from the chosen template are left alone.
                html.Replace(_SWF_URL, swfURL);
                html.Replace(_POPUP_URL, popupURL);
                html.Replace(_WIDTH, width);
                html.Replace(_HEIGHT, height);
                html.Replace(_LANGUAGE, language);
                html.Replace(_MAP_URL, mapURL);
                html.Replace(_SHOW_FREE_TRIAL, _showFreeTrial ? ConnectSPWebPart.cTrue : "false");
                html.Replace(_SHOW_FREE_TRIAL_URL, _showFreeTrialURL);
                html.Replace(_ERROR_MESSAGE, errorMessage);
                html.Replace(_REQUIRES_FLASH_10_, requireFlash);
                html.Replace(_ALERT_MESSAGE_, alertMessage);
                html.Replace(_EDITABLE_PLAYER_MODE, playerMode);
                html.Replace(_MAP_READ_ONLY, readOnly);
                // Source and the focus topic come from the query string and pass through
                // Common.EscapeString before they enter the script.
                html.Replace(_SOURCE_URL, Common.EscapeString(documentLibrarySourceURL));
                html.Replace(_SAVE_URL, saveUrl);
                html.Replace(_TASK_SVC_URL, Common.GetServiceUrl());
                html.Replace(_FOCUS_TOPIC_ID, Common.EscapeString(sFocusTopicID));
                html.Replace(_SEARCH_TOPIC_TITLE, SearchTopicTitle);
                html.Replace(_FULL_WEB_URL, SPContext.Current.Web.Url);
                html.Replace(_ELNEREX_LAYOUTS_PATH, Common.ELNEREX_LAYOUTS_PATH);
                html.Replace(_ELNEREX_VTIBIN_PATH, Common.ELNEREX_VTIBIN_PATH);
                // Inserted without quotes, so the value must be the JavaScript literal true or
                // false. bool.ToString gives True or False, hence the ToLower.
                html.Replace(_COMPATIBILITY_LEVEL, CompatibilityLevel.ToString().ToLower());


                return html.ToString();
            }
        }
        #endregion

        /// <summary>
        /// Resolves MapUrl against the current request URL, and absolute input comes back as is.
        /// With the page at /sites/a/Pages/View.aspx, Docs/x.mmap becomes the request's scheme and
        /// host plus /sites/a/Pages/Docs/x.mmap, and /Docs/x.mmap becomes the host plus
        /// /Docs/x.mmap.
        /// </summary>
        private string GetMapUrl(string MapUrl) 
        { 
            using (new SPMonitoredScope("Elnerex WebPart GetMapUrl")) 
            { 
                try 
                {
                    Uri authority;
                    // When TryCreate cannot combine the two URLs, authority is null and the next
                    // line throws. The catch passes that on, so CreateChildControls logs it and
                    // leaves file null.
                    Uri.TryCreate(HttpContext.Current.Request.Url, MapUrl, out authority); 

                    MapUrl = authority.ToString(); 

                    // Debug output is written straight into the response, ahead of the rendered
                    // page markup.
                    if (IsDebug)
                    {
                        HttpContext.Current.Response.Write("Map Url:" + MapUrl + "<br/>");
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
