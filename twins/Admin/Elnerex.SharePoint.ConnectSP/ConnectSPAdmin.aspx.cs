/*
 * Backs the farm administration page for the product license. On the first request it reads the
 * stored license and the licensed-user list through ConnectSPLicense and fills the form. On submit
 * it writes the edited key, contact email and message settings back. Labels get localized text on
 * every load, and that text then serves as a format pattern that UpdateForm fills in. A server
 * validate handler decides whether a key is accepted before UpdateLicense runs, and both buttons
 * end by redirecting to the operations page.
 */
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
			// Every title and label is reset from resources on each request. The company,
			// license-count and date labels are later used as one-argument format patterns by
			// UpdateForm, so they must be set before UpdateForm runs.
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

			// Handlers are attached on every request because event wiring is not kept between
			// requests. ASP.NET raises button click events after Load, so attaching them here is
			// early enough for the postback that triggered the click.
			btnSubmitTop.Click += new EventHandler(btnSubmitTop_Click);
			btnCancelTop.Click += new EventHandler(btnCancelTop_Click);

			// The form is filled from stored values only on the first request. On a postback the
			// values the user posted are kept rather than overwritten.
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
			// IsValid combines every validator on the page, including one using
			// ValidateLicenseKey. The redirect below runs whether or not the update happened.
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
			// licensedUsers maps each user name to a date, shown per user below. Its Count is the
			// number of licenses in use.
			var licensedUsers = ConnectSPLicense.GetAllLicensedUsers();
			ShowLicenseExpiryCheckBox.Checked = License.ShowLicenseExpiry;
			ShowOverLimitWarningsCheckBox.Checked = License.ShowOverLimitWarnings;
			// A null or empty key is treated as trial. In that case the company shows "Trial" in
			// red and both counts show 0.
			if (!string.IsNullOrEmpty(License.LicenseKey))
			{
				ui_License.Text = License.LicenseKey;
				ui_CompanyName.Text = string.Format(ui_CompanyName.Text, License.CompanyName);
				ui_Licenses.Text = string.Format(ui_Licenses.Text, licensedUsers.Count.ToString());
				// Available equals TotalLicenses minus users in use. For example, 10 licenses with
				// 7 users shows 3, and 12 users against 10 licenses shows -2.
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

			// This check runs for trial and licensed states alike. With 10 licenses, 10 or more
			// users turn the available count red.
			if (licensedUsers.Count >= License.TotalLicenses)
			{
				ui_LicensesAvailable.ForeColor = System.Drawing.Color.Red;
			}

			// The comparison is inclusive, so a license whose expiry date is today is already
			// highlighted in bold red.
			if (License.DateExpires <= System.DateTime.Today)
			{
				ui_DateExpires.ForeColor = System.Drawing.Color.Red;
				ui_DateExpires.Font.Bold = true;
			}

			ui_ContactEmailAddress.Text = string.IsNullOrEmpty(License.ContactEmail) ? string.Empty : License.ContactEmail;

			// Each entry renders as "name [short date]", and the entries are joined with commas
			// into one label. An empty user list gives an empty label.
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
			// Starts from the stored license so that fields not on this form keep their values
			// when Update saves it.
			var license = ConnectSPLicense.GetCurrentLicense();
			// The stored key is compared with the trimmed input. Only a changed key restarts the
			// install date and clears the user list; saving the same key again keeps both.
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
				// The value is trimmed to match what UpdateLicense stores. Any exception from the
				// check counts as an invalid key, which makes Page.IsValid false so
				// btnSubmitTop_Click skips UpdateLicense.
				args.IsValid = ConnectSPLicense.IsLicenseKeyValid(args.Value.Trim());
			}
			catch (Exception)
			{
				args.IsValid = false;
			}
		}
	}
}
