namespace Elnerex.SharePoint.ConnectSP {
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data;
	using System.Drawing;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Administration;
	using Microsoft.SharePoint.WebControls;
	using Microsoft.SharePoint.Utilities;
	using Microsoft.SharePoint.WebPartPages;
	using System.Xml.Serialization;
	using System.IO;

	/// <summary>
	/// ConnectSPAdmin Page
	/// </summary>
	public class ConnectSPAdmin : Microsoft.SharePoint.ApplicationPages.GlobalAdminPageBase
	{

		protected InputFormTextBox ui_License;
		protected InputFormTextBox ui_ContactEmailAddress;
		protected System.Web.UI.WebControls.Button btnSubmitTop;
		protected System.Web.UI.WebControls.Button btnCancelTop;
		protected System.Web.UI.WebControls.Button btnApplyTop;
		protected System.Web.UI.WebControls.Label ui_Licenses;
		protected System.Web.UI.WebControls.Label ui_LicensesAvailable;
		protected System.Web.UI.WebControls.Label ui_CompanyName;
		protected System.Web.UI.WebControls.Label ui_LicensedUserList;
		protected System.Web.UI.WebControls.Label ui_DateExpires;
		protected System.Web.UI.WebControls.Label ui_DateInstalled;
		protected System.Web.UI.WebControls.Literal AdminPage_Title;
		protected System.Web.UI.WebControls.Literal AdminPage_TitleInTitleArea;
		protected System.Web.UI.WebControls.Literal AdminPage_Description;
		protected InputFormSection Admin_ContactEmailTitle;
		protected InputFormControl Admin_ContactEmailLabel;
		protected InputFormRequiredFieldValidator ui_emailAddressRequired;
		protected InputFormSection Admin_LicenseKeyTitle;
		protected InputFormControl Admin_LicenseKeyLabel;
		protected InputFormRequiredFieldValidator ReqValtxtConfigurationSiteURL;
		protected InputFormCustomValidator ui_licenseKeyValidator;
		protected InputFormSection Admin_CurrentLicenseSectionTitle;
		protected InputFormSection ui_LicensedUserListSection;
		protected InputFormSection Admin_DisplayMessagesSection;
		protected InputFormControl Admin_DisplayMessagesControl;
		protected InputFormCheckBox ShowLicenseExpiryCheckBox;
		protected InputFormCheckBox ShowOverLimitWarningsCheckBox;

		/// <summary>
		/// On Load event handling
		/// </summary>
		/// <param name="e"></param>
		protected override void OnLoad(EventArgs e)
		{
			AdminPage_Title.Text = Localization.GetResourceString("AdminPage_Title");
			AdminPage_TitleInTitleArea.Text = Localization.GetResourceString("AdminPage_Title");
			AdminPage_Description.Text = Localization.GetResourceString("AdminPage_Description");
			Admin_ContactEmailTitle.Title = Localization.GetResourceString("Admin_ContactEmailTitle");
			Admin_ContactEmailTitle.Description = Localization.GetResourceString("Admin_ContactEmailDesc");
			Admin_ContactEmailLabel.LabelText = Localization.GetResourceString("Admin_ContactEmailLabel");
			ui_emailAddressRequired.ErrorMessage = Localization.GetResourceString("Admin_ContactEmailValidEmail");
			Admin_LicenseKeyTitle.Title = Localization.GetResourceString("Admin_LicenseKeyTitle");
			Admin_LicenseKeyTitle.Description = Localization.GetResourceString("Admin_LicenceKeyDesc");
			Admin_LicenseKeyLabel.LabelText = Localization.GetResourceString("Admin_LicenseKeyLabel");
			ReqValtxtConfigurationSiteURL.ErrorMessage = Localization.GetResourceString("Admin_LicenseKeyRequired");
			ui_licenseKeyValidator.ErrorMessage = Localization.GetResourceString("Admin_LicenseKeyInvalidKey");
			Admin_CurrentLicenseSectionTitle.Title = Localization.GetResourceString("Admin_CurrentLicenseSectionTitle");
			ui_LicensedUserListSection.Title = Localization.GetResourceString("Admin_LicensedUsersSectionTitle");
			ui_CompanyName.Text = Localization.GetResourceString("Admin_LicensedToText");
			ui_Licenses.Text = Localization.GetResourceString("Admin_LicensesUsedText");
			ui_LicensesAvailable.Text = Localization.GetResourceString("Admin_LicensesAvailableText");
			ui_DateInstalled.Text = Localization.GetResourceString("Admin_InstallationDateText");
			ui_DateExpires.Text = Localization.GetResourceString("Admin_ExpirationDateText");
			Admin_DisplayMessagesSection.Title = Localization.GetResourceString("Admin_DisplayMessagesTitle");
			Admin_DisplayMessagesSection.Description = Localization.GetResourceString("Admin_DisplayMessagesDescription");
			ShowLicenseExpiryCheckBox.LabelText = Localization.GetResourceString("Admin_ShowLicenseWarnings");
			ShowOverLimitWarningsCheckBox.LabelText = Localization.GetResourceString("Admin_ShowOverLimitWarnings");

			btnSubmitTop.Click += new EventHandler(btnSubmitTop_Click);
			btnCancelTop.Click += new EventHandler(btnCancelTop_Click);

			if (!this.Page.IsPostBack)
			{
				//Populate the form if nothing was submitted
				UpdateForm(ConnectSPLicense.GetCurrentLicense());
			}
		}

        /// <summary>
        /// btnCancelTop_Click event passthru
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
		private void btnCancelTop_Click(object sender, System.EventArgs e)
		{
			Response.Redirect("/_admin/operations.aspx");
		}

        /// <summary>
        /// btnSubmitTop_Click event passthru
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
		private void btnSubmitTop_Click(object sender, System.EventArgs e)
		{
			if (IsValid)
			{
				UpdateLicense();
			}
			Response.Redirect("/_admin/operations.aspx");
		}

        /// <summary>
        /// Update the display values
        /// </summary>
        /// <param name="License"></param>
		private void UpdateForm(ConnectSPLicense License)
		{
			var licensedUsers = ConnectSPLicense.GetAllLicensedUsers();
			ShowLicenseExpiryCheckBox.Checked = License.ShowLicenseExpiry;
			ShowOverLimitWarningsCheckBox.Checked = License.ShowOverLimitWarnings;
			if (!string.IsNullOrEmpty(License.LicenseKey))
			{
				ui_License.Text = License.LicenseKey;
				ui_CompanyName.Text = string.Format(ui_CompanyName.Text, License.CompanyName);
				ui_Licenses.Text = string.Format(ui_Licenses.Text, licensedUsers.Count.ToString());
				ui_LicensesAvailable.Text = string.Format(ui_LicensesAvailable.Text, (License.TotalLicenses - licensedUsers.Count).ToString());
			}
			else
			{
				// We are still in Trial
				ui_License.Text = string.Empty;
				ui_CompanyName.Text = string.Format(ui_CompanyName.Text, "Trial");
				ui_Licenses.Text = string.Format(ui_Licenses.Text, "0");
				ui_LicensesAvailable.Text = string.Format(ui_LicensesAvailable.Text, "0");
				ui_CompanyName.ForeColor = System.Drawing.Color.Red;
			}
			ui_DateInstalled.Text = string.Format(ui_DateInstalled.Text, License.DateInstalled.ToShortDateString());
			ui_DateExpires.Text = string.Format(ui_DateExpires.Text, License.DateExpires.ToShortDateString());

			if (licensedUsers.Count >= License.TotalLicenses)
			{
				ui_LicensesAvailable.ForeColor = System.Drawing.Color.Red;
			}

			if (License.DateExpires <= System.DateTime.Today)
			{
				ui_DateExpires.ForeColor = System.Drawing.Color.Red;
				ui_DateExpires.Font.Bold = true;
			}

			ui_ContactEmailAddress.Text = string.IsNullOrEmpty(License.ContactEmail) ? string.Empty : License.ContactEmail;

			List<string> users = new List<string>();
			foreach (string user in licensedUsers.Keys)
			{
				users.Add(user + " [" + licensedUsers[user].ToShortDateString() + "]");
			}
			ui_LicensedUserList.Text = string.Join(",", users.ToArray());
		}

        /// <summary>
        /// Update the license from the UI
        /// </summary>
        /// <returns></returns>
		private ConnectSPLicense UpdateLicense()
		{
			// Update licensekey
			bool resetLicensedUsers = false;
			var license = ConnectSPLicense.GetCurrentLicense();
			if (license.LicenseKey != ui_License.Text.Trim())
			{
				license.LicenseKey = ui_License.Text.Trim();
				license.DateInstalled = System.DateTime.Today;
				resetLicensedUsers = true;
			}
			license.ContactEmail = ui_ContactEmailAddress.Text.Trim();
			license.ShowLicenseExpiry = ShowLicenseExpiryCheckBox.Checked;
			license.ShowOverLimitWarnings = ShowOverLimitWarningsCheckBox.Checked;
			license.Update();
			if (resetLicensedUsers)
			{
				// Clear the licenses since this is a new key
				ConnectSPLicense.ClearLicensedUsers();
			}
			return license;
		}

        /// <summary>
        /// Validate the license key and inform if invalid
        /// </summary>
        /// <param name="source"></param>
        /// <param name="args"></param>
		protected void ValidateLicenseKey(object source, ServerValidateEventArgs args)
		{
			try
			{
				args.IsValid = ConnectSPLicense.IsLicenseKeyValid(args.Value.Trim());
			}
			catch (Exception)
			{
				args.IsValid = false;
			}
		}
	}

	/// <summary>
	/// This class listens for requests for mmap files and streams the file to the browser if it is requested. 
	/// </summary>
	internal class MmapHandler : IHttpHandler
	{
		private bool _IsReusable;

		#region IHttpHandler Members

		public void Dispose()
		{
		}

		public void Init(HttpApplication context)
		{
		}

		public bool IsReusable
		{
			get { return _IsReusable; }
			set { _IsReusable = value; }
		}

		public void ProcessRequest(HttpContext CurrentContext)
		{
			if (CurrentContext !=null && !String.IsNullOrEmpty(CurrentContext.Request.FilePath))
			{
				HttpRequest Request = CurrentContext.Request;
				if(Request.HttpMethod=="GET" && supportedBrowser(Request.UserAgent)){
					string filePath = Request.FilePath;
					if (VirtualPathUtility.GetExtension(filePath) == ".mmap" || VirtualPathUtility.GetExtension(filePath) == ".xmmap")
					{
						// Get the Query String into a Dictionary
						Dictionary<string, string> QSDictionary = new Dictionary<string, string>();
						foreach (String key in Request.QueryString.Keys)
						{
							if (!String.IsNullOrEmpty(key))
							{
								QSDictionary.Add(key.Replace("amp;", string.Empty), Request.QueryString[key].Trim());
							}
						}
						if (!QSDictionary.ContainsKey("_no_cache_"))
						{
							Microsoft.SharePoint.Utilities.SPUtility.Redirect(SPContext.Current.Web.Url + "/_layouts/Elnerex/ConnectSP.aspx",SPRedirectFlags.Default, CurrentContext, getRedirectQueryString(CurrentContext,filePath));
							return;
						}
						RenderMapFile(CurrentContext);
					}
				//webpart or data feed request
				} else {
					RenderMapFile(CurrentContext);
				}
			}
		}

		private string getRedirectQueryString(HttpContext CurrentContext, string filePath)
		{
			string returnVal = CurrentContext.Request.Url.Query;
			if (returnVal.StartsWith("?"))
			{
				returnVal = returnVal.Substring(1);
			}
			if (returnVal != "")
			{
				returnVal = returnVal + "&";
			}
			returnVal = returnVal + "mindMapUrl=" + Uri.EscapeDataString(filePath) + "&Source=";
			if (CurrentContext.Request.UrlReferrer != null)
			{
				returnVal = returnVal + Uri.EscapeDataString(CurrentContext.Request.UrlReferrer.ToString());
			}
			else
			{
				returnVal = returnVal + SPContext.Current.Web.Url.ToString();
			}
			return returnVal;
		}

		private bool supportedBrowser(String userAgent)
		{
			if(userAgent == null){
				return false;
			}
			//Webpart and File listing
			if (userAgent.Contains("MS Search"))
			{
				return false;
			}
			//IPad / 3G
			if (userAgent.Contains("iPad"))
			{
				return false;
			}
			//Windows XP and above
			if(userAgent.StartsWith("Microsoft-WebDAV-MiniRedir"))
			{
				return false;
			}
			return true;
		}

        
		private void RenderMapFile(HttpContext CurrentContext)
		{
			string filePath = CurrentContext.Request.FilePath;
			SPFile MindManagerFile = SPContext.Current.Web.GetFile(filePath);
			// Stream the .mmap file
			using (MemoryStream st = new MemoryStream(MindManagerFile.OpenBinary()))
			{
				CurrentContext.Response.Clear();
				CurrentContext.Response.ClearContent();
				CurrentContext.Response.ClearHeaders();
				CurrentContext.Response.BufferOutput = true;
				CurrentContext.Response.AddHeader("Content-Disposition", "attachment; filename=" + MindManagerFile.Name);
				CurrentContext.Response.AddHeader("Content-Length", MindManagerFile.Length.ToString());
				CurrentContext.Response.ContentType = "application/octet-stream";
				//Write the RAW Map File to the Response Stream
				st.WriteTo(CurrentContext.Response.OutputStream);
				CurrentContext.Response.Flush();
				CurrentContext.Response.Close();
			}
		}
		#endregion
	}

	public class SPCommonTasks
	{
		public SPCommonTasks()
		{

		}

		public string GetXHTMLString(string HtmlString)
		{
			HtmlAgilityPack.HtmlNodeCollection divNodes = null;
			HtmlAgilityPack.HtmlAttribute styleAttribute = null;
			HtmlAgilityPack.HtmlDocument d = null;

			if (HtmlString != "")
			{
				try
				{
					d = new HtmlAgilityPack.HtmlDocument();
					d.LoadHtml(HtmlString);
					d.OptionOutputAsXml = true;

					//xhtml has problem with the div in the text, so divs displayed inline
					//are turned into span and lose the display:inline style
					divNodes = d.DocumentNode.SelectNodes("//div");
					if (divNodes != null)
					{
						foreach (HtmlAgilityPack.HtmlNode node in divNodes)
						{
							styleAttribute = node.Attributes["style"];
							if (styleAttribute != null && styleAttribute.Value.ToLower().Contains("display:inline"))
							{
								styleAttribute.Value = styleAttribute.Value.ToUpper().Replace("DISPLAY:INLINE", "");
								node.Name = "span";
							}

						}
					}

					//we have to remove the '\r\n' in this document otherwise the generated map 
					//will have a wrong format that could not be opened by MindManager
					//for the "<p /><p />" although it is correct xhtml, there will be problem
					//if we try to put it into cdatafile, the firefox cannot render them
					//only keep one line space, the firefox will render them well
					HtmlString = d.DocumentNode.InnerHtml.Replace("\r\n", "").Replace("<p /><p />", "<br/>");
				}
				catch
				{
				}
				finally
				{
					styleAttribute = null;
					divNodes = null;
					d = null;
				}
			}
			return HtmlString;
		}

		public string SetSPHtml(string HtmlString, string OrgNode, string ReplaceNode, string AddStyle)
		{
			HtmlAgilityPack.HtmlNodeCollection HtmlDocCol = null;
			HtmlAgilityPack.HtmlAttribute HtmlAttr = null;
			HtmlAgilityPack.HtmlDocument d = null;

			try
			{
				d = new HtmlAgilityPack.HtmlDocument();
				d.LoadHtml(HtmlString);
				HtmlDocCol = d.DocumentNode.SelectNodes("//" + OrgNode);
				if (HtmlDocCol != null)
				{
					foreach (HtmlAgilityPack.HtmlNode HtmlDocColNode in HtmlDocCol)
					{
						HtmlAttr = HtmlDocColNode.Attributes["style"];
						if (HtmlAttr == null)
						{
							HtmlDocColNode.Attributes.Add("style", AddStyle);
						}
						else
						{
							HtmlAttr.Value = HtmlAttr.Value + ";" + AddStyle;
						}
						//place the change at last
						HtmlDocColNode.Name = ReplaceNode;
					}
				}

				HtmlString = d.DocumentNode.InnerHtml;

			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
			}
			finally
			{

				HtmlAttr = null;
				HtmlDocCol = null;
				d = null;
			}

			return HtmlString;
		}
	}

	public class NewMenuControl : System.Web.UI.WebControls.WebControl
	{
		protected override void CreateChildControls()
		{
			base.CreateChildControls();
			ListViewWebPart webpart = FindListView(this.Parent);
			System.Reflection.FieldInfo fieldInfo = typeof(ListViewWebPart).GetField("rootFolder", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			string rootFolder = fieldInfo.GetValue(webpart) as string;
			string folderUrl = string.Empty;
			if (string.IsNullOrEmpty(rootFolder))
			{
				fieldInfo = typeof(ListViewWebPart).GetField("list", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
				SPList list = fieldInfo.GetValue(webpart) as SPList;
				folderUrl = SPContext.Current.Web.GetFolder(list.RootFolder.ServerRelativeUrl).Url;
			}
			else
			{
				folderUrl = SPContext.Current.Web.GetFolder(rootFolder).Url;
			}
			MenuItemTemplate newMapMenuItem = new MenuItemTemplate()
			{
				Text = Localization.GetResourceString("Menu_New_Name"),
				Description = Localization.GetResourceString("Menu_New_Description"),
				Permissions = SPBasePermissions.AddListItems,
				ImageUrl = "/_layouts/Elnerex/images/DocMMMap_32x32.png",
				ClientOnClickNavigateUrl = "~site/_layouts/Elnerex/CreateNewMmap.aspx?RootFolder=" + SPHttpUtility.UrlKeyValueEncode(folderUrl) + "&Source=" + SPHttpUtility.UrlKeyValueEncode(Page.Request.Url.ToString())
			};
			this.Controls.Add(newMapMenuItem);
		}
		protected override void Render(HtmlTextWriter writer)
		{
			this.RenderChildren(writer);
		}
		protected ListViewWebPart FindListView(Control oParent)
		{
			if (oParent is ListViewWebPart)
			{
				return oParent as ListViewWebPart;
			}
		if (oParent.Parent == null)
			{
				return null;
			}
			else
			{
				return FindListView(oParent.Parent);
			}
		}
	}
}
