/*
 * Code-behind for the page used to send tasks. OnInit fills the localized texts and wires the Send
 * button to client script on the first request only, and Page_Load adds the result and wait
 * messages and the tasks service URL. A debug query parameter switches the button to a test
 * handler. In debug mode, CreateChildControls also registers the separate script and style files.
 * The protected string fields are read by the markup.
 */
using System;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using System.Security.Permissions;
using Microsoft.SharePoint.WebControls;
using System.Web.Script.Serialization;

namespace Elnerex.SharePoint.ConnectSP
{
    /// <summary>
    /// SendTasks
    /// This class implements the code-behind for the SendTasks.aspx, which is the page that MindManager will navigate to when sending tasks
    /// </summary>
    public class SendTasks : UnsecuredLayoutsPageBase
    {
        protected Label PageHeaderLabel;
        protected Label TopicLabel;
        protected RadioButtonList SelectedTopicRadio;
        protected Label SelectSiteHeader;
        protected Label SelectListHeader;
        protected HtmlButton SendButton;
        protected HtmlButton CancelButton;
        protected Panel ResultPanel;
        protected HtmlSelect SPListDropdown;
        protected HiddenField JsonTxtHidden;
        protected HtmlInputButton CloseButton;
        protected TextBox SPSiteText;
        protected Label ResultLabel;
        protected Panel MainPanel;
        protected Image ResultTypeImage;
        protected Label ClientErrorLabel1;
        protected Label ClientErrorLabel2;
        protected System.Web.UI.HtmlControls.HtmlInputButton ClientErrorCloseButton;
        protected System.Web.UI.WebControls.Label NoListLabel;
        protected System.Web.UI.WebControls.Label InvalidSiteLabel;
        protected System.Web.UI.WebControls.Label InvalidPreviousSiteLabel;
        protected System.Web.UI.UpdateProgress LoadListsProgress;
        protected System.Web.UI.HtmlControls.HtmlContainerControl ErrorDetails;
        protected System.Web.UI.WebControls.Panel SuccessPanel;
        protected System.Web.UI.WebControls.Label SuccessMessageLabel1;
        protected System.Web.UI.WebControls.Label SuccessMessageLabel2;
        protected System.Web.UI.WebControls.Panel FailurePanel;
        protected System.Web.UI.WebControls.Label FailureMessageLabel1;
        protected System.Web.UI.WebControls.Label FailureMessageLabel2;
        protected System.Web.UI.WebControls.Label FieldsMissingLabel;
        protected System.Web.UI.WebControls.Panel MoreInfoPanel;
        protected System.Web.UI.WebControls.Label MoreInfoHeaderLabel;
        protected System.Web.UI.WebControls.Label MoreInfoFooterLabel;
        /// <summary>
        /// These plain strings are filled only on the first request, so on postbacks they are null
        /// when the markup renders.
        /// </summary>
        protected string NoPreviousUrlTxt;
        protected System.Web.UI.WebControls.Label NoAccessLabel;
        protected System.Web.UI.HtmlControls.HtmlInputButton NoAccessCloseButton;
        protected string TasksServiceUrl;
        protected string ReloadListToolTip;
        protected string MoreInfoTopic;
        protected string MoreInfoReason;
        protected string MoreInfoText;
        protected string CrossDomainSiteUrl;
        protected string SelectedTopicOnlyText = "";
        protected string SelectedTopicWithChildText = "";
        protected string FieldsMissingHeader;
        protected string FixResendHeader;
        protected string WaitHoverMessage;
        protected System.Web.UI.WebControls.Label WaitMessageLabel;

        /// <summary>
        /// Set only in OnInit on the first request; on postbacks it stays false, so the debug
        /// scripts and test handler apply only to the initial load.
        /// </summary>
        private bool IsDebug = false;
        protected readonly string ELNEREX_LAYOUTS_PATH = Common.ELNEREX_LAYOUTS_PATH;
        protected readonly string ELNEREX_VTIBIN_PATH = Common.ELNEREX_VTIBIN_PATH;

        private JavaScriptSerializer oSerializer = new JavaScriptSerializer();

        /// <summary>
        /// CreateChildControls
        /// </summary>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void CreateChildControls()
        {
            if (IsDebug)
            {
                string layoutsUrl = SPContext.Current.Web.Url + "/" + Common.ELNEREX_LAYOUTS_PATH;
                Page.ClientScript.RegisterClientScriptInclude("jquery.js", ResolveClientUrl(layoutsUrl + "lib/jQuery/js/jquery.js"));
                Page.ClientScript.RegisterClientScriptInclude("jquery-ui.js", ResolveClientUrl(layoutsUrl + "lib/jQuery/js/jquery-ui.js"));
                Page.ClientScript.RegisterClientScriptInclude("jquery-ui-i18n.js", ResolveClientUrl(layoutsUrl + "lib/jQuery/js/jquery-ui-i18n.js"));
                Page.ClientScript.RegisterClientScriptInclude("json2.js", ResolveClientUrl(layoutsUrl + "lib/json2.js"));
                Page.ClientScript.RegisterClientScriptInclude("splCommon.js", ResolveClientUrl(layoutsUrl + "scripts/splCommon.js"));
                Page.ClientScript.RegisterClientScriptInclude("spLinker.js", ResolveClientUrl(layoutsUrl + "scripts/spLinker.js"));
                Page.ClientScript.RegisterClientScriptInclude("sendtasks.js", ResolveClientUrl(layoutsUrl + "scripts/sendtasks.js"));
                // Page.Header is null unless the page head runs at the server, so the style links
                // are added only when it exists.
                if (Page.Header != null)
                {
                    // These hrefs stay relative to the page's folder, unlike the script URLs
                    // above, which are built from the web URL.
                    Page.Header.InnerHtml += "<link rel=\"stylesheet\" type=\"text/css\" href=\"lib/jQuery/css/theme/jquery-ui.css\" />";
                    Page.Header.InnerHtml += "<link rel=\"stylesheet\" type=\"text/css\" href=\"styles/sendtasks.css\" />";
                }
            }
        }

        /// <summary>
        /// OnInit
        /// </summary>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Labels and button texts set here are kept across postbacks in view state, so they
            // are filled only once.
            if (!IsPostBack)
            {
                IsDebug = Request["debug"] != null;
                PageHeaderLabel.Text = Localization.GetResourceString("SendTask_PageHeder");
                TopicLabel.Text = Localization.GetResourceString("SendTask_Topics");
                // The markup must declare at least two radio items, or these indexes throw.
                SelectedTopicRadio.Items[0].Text = Localization.GetResourceString("SendTask_TopicSelection1");
                SelectedTopicRadio.Items[1].Text = Localization.GetResourceString("SendTask_TopicSelection2");
                SelectSiteHeader.Text = Localization.GetResourceString("SendTask_SelectSite");
                SelectListHeader.Text = Localization.GetResourceString("SendTask_SelectList");
                SendButton.InnerText = Localization.GetResourceString("SendTask_Send");
                CancelButton.InnerText = Localization.GetResourceString("SendTask_Cancel");
                CloseButton.Value = Localization.GetResourceString("SendTask_Close");

                ClientErrorCloseButton.Value = Localization.GetResourceString("SendTask_Close");
                InvalidSiteLabel.Text = Localization.GetResourceString("SendTasks_InvalidWeb");
                InvalidPreviousSiteLabel.Text = Localization.GetResourceString("SendTasks_InvalidPreviousSelectedWeb");
                NoListLabel.Text = Localization.GetResourceString("SendTasks_NoLists");
                ClientErrorLabel1.Text = Localization.GetResourceString("SendTask_LostConnection");
                ClientErrorLabel2.Text = Localization.GetResourceString("SendTask_LostConnection2");
                NoAccessLabel.Text = Localization.GetResourceString("SendTask_NoAccess");
                NoAccessCloseButton.Value = Localization.GetResourceString("SendTask_Close");
                
                MoreInfoTopic = Localization.GetResourceString("SendTask_MoreInfoTopic");
                MoreInfoReason = Localization.GetResourceString("SendTask_MoreInfoReason");
                MoreInfoText = Localization.GetResourceString("SendTask_MoreInfo");
                NoPreviousUrlTxt = Localization.GetResourceString("SendTask_NoPreviousUrls");
                CrossDomainSiteUrl = Localization.GetResourceString("SendTask_CrossDomainSiteUrl");
                FieldsMissingHeader = Localization.GetResourceString("SendTask_InvalidField");
                FixResendHeader = Localization.GetResourceString("SendTask_FixResendHeader");
                WaitHoverMessage = Localization.GetResourceString("Wait_HoverText");
                // The Send button starts disabled; only debug mode enables it in this code.
                SendButton.Disabled = true;
                // The click handler passes loadJSONObject the radio list's client ID with every
                // underscore turned into "$" (for example ctl00_Main_List becomes
                // ctl00$Main$List), then two localized messages inside single quotes; returning
                // its result lets the script cancel the click.
                SendButton.Attributes.Add("onclick",
                    "javascript:return loadJSONObject('" +
                    SelectedTopicRadio.ClientID.Replace("_", "$") +
                    "','" + Localization.GetResourceString("SendTask_NoTasksFound") +
                    "','" + Localization.GetResourceString("SendTask_ClientError") +
                    "');");
                if (IsDebug)
                {
                    // Adding the onclick key again replaces the handler set above, so in debug
                    // mode the button runs loadTest instead, and both the button and the list
                    // dropdown are enabled.
                    SendButton.Attributes.Add("onclick", "javascript:return loadTest();");
                    SendButton.Disabled = false;
                    SPListDropdown.Disabled = false;
                }
            }
        }

        /// <summary>
        /// PageLoad
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // The remaining texts and the service URL are also set only on the first request; on
            // postbacks TasksServiceUrl is null.
            if (!IsPostBack)
            {
                // Uses Common.GetServiceUrl with no argument, unlike CreateNewMmap, which names
                // Common.svc.
                TasksServiceUrl = Common.GetServiceUrl();
                FailureMessageLabel1.Text = Localization.GetResourceString("SendTask_Failed_Msg");
                FieldsMissingLabel.Text = Localization.GetResourceString("SendTask_InvalidField");
                FailureMessageLabel2.Text = Localization.GetResourceString("SendTask_Failed_MoreInfo");
                MoreInfoHeaderLabel.Text = Localization.GetResourceString("SendTask_FixResendHeader");
                MoreInfoFooterLabel.Text = Localization.GetResourceString("SendTask_Fix_Resend_Msg");
                SuccessMessageLabel1.Text = Localization.GetResourceString("SendTask_Success_Msg");
                SuccessMessageLabel2.Text = Localization.GetResourceString("SendTask_Success_Msg2");

                // The wait text shown on the page; WaitHoverMessage in OnInit holds the separate
                // hover text.
                WaitMessageLabel.Text = Localization.GetResourceString("Wait_DisplayText");
            }
        }
    }
}
