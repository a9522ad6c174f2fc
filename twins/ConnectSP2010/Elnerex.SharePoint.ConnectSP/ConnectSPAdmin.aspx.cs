/*
 * Backs the administration page where the ConnectSP license key and contact email are viewed and
 * changed. OnLoad fills every caption from resource strings and wires up the buttons. On the first
 * request only, UpdateForm reads the stored license and the licensed-user list and formats them
 * into those captions. Submit runs the page validators, including ValidateLicenseKey, and saves
 * through UpdateLicense when they pass. Both Submit and Cancel then send the browser to the site
 * root default page.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using System.Drawing;

namespace Elnerex.SharePoint.ConnectSP
{
    public partial class ConnectSPAdmin : Microsoft.SharePoint.ApplicationPages.GlobalAdminPageBase
    {
        /// <summary>
        /// Loads strings from resource files. Translations should be done there.
        /// </summary>
        /// <param name="e">Handles the basic Load event from the passed in EventArgs class.</param>
        protected override void OnLoad(EventArgs e)
        {
            AdminPage_Title.Text = Localization.GetResourceString("AdminPage_Title");
            AdminPage_TitleInTitleArea.Text = Localization.GetResourceString("AdminPage_Title");
            AdminPage_Description.Text = Localization.GetResourceString("AdminPage_Description");
            this.Admin_ContactEmailTitle.Title = Localization.GetResourceString("Admin_ContactEmailTitle");
            this.Admin_ContactEmailTitle.Description = Localization.GetResourceString("Admin_ContactEmailDesc");
            this.Admin_ContactEmailLabel.LabelText = Localization.GetResourceString("Admin_ContactEmailLabel");
            this.ui_emailAddressRequired.ErrorMessage = Localization.GetResourceString("Admin_ContactEmailValidEmail");
            this.Admin_LicenseKeyTitle.Title = Localization.GetResourceString("Admin_LicenseKeyTitle");
            this.Admin_LicenseKeyTitle.Description = Localization.GetResourceString("Admin_LicenceKeyDesc");
            this.Admin_LicenseKeyLabel.LabelText = Localization.GetResourceString("Admin_LicenseKeyLabel");
            this.ReqValtxtConfigurationSiteURL.ErrorMessage = Localization.GetResourceString("Admin_LicenseKeyRequired");
            this.ui_licenseKeyValidator.ErrorMessage = Localization.GetResourceString("Admin_LicenseKeyInvalidKey");
            this.Admin_CurrentLicenseSectionTitle.Title = Localization.GetResourceString("Admin_CurrentLicenseSectionTitle");
            this.ui_LicensedUserListSection.Title = Localization.GetResourceString("Admin_LicensedUsersSectionTitle");
            this.ui_CompanyName.Text = Localization.GetResourceString("Admin_LicensedToText");
            this.ui_Licenses.Text = Localization.GetResourceString("Admin_LicensesUsedText");
            this.ui_LicensesAvailable.Text = Localization.GetResourceString("Admin_LicensesAvailableText");
            this.ui_DateInstalled.Text = Localization.GetResourceString("Admin_InstallationDateText");
            this.ui_DateExpires.Text = Localization.GetResourceString("Admin_ExpirationDateText");
            // Handlers are attached on every load, including postbacks, because click events are
            // raised after OnLoad and the delegates are not kept between requests.
            this.btnSubmitTop.Click += new EventHandler(btnSubmitTop_Click);
            this.btnCancelTop.Click += new EventHandler(btnCancelTop_Click);

            // populate the current settings into controls
            if (!this.Page.IsPostBack)
            {
                // UpdateForm uses the label texts set above as format strings, so this call must
                // come after them.
                UpdateForm(ConnectSPLicense.GetCurrentLicense());
            }
        }

        private void btnCancelTop_Click(object sender, EventArgs e)
        {
            // The leading slash makes this the default page at the host root, not one relative to
            // this page.
            Response.Redirect("/default.aspx");
        }

        /// <summary>
        /// Update configuration on the submit button
        /// </summary>
        private void btnSubmitTop_Click(object sender, EventArgs e)
        {
            // The redirect happens whether or not the save ran.
            if (IsValid)
                UpdateLicense();
            Response.Redirect("/default.aspx");
        }

        /// <summary>
        /// Updates the values in the ASPX file with the values from the license
        /// </summary>
        /// <param name="License"></param>
        private void UpdateForm(ConnectSPLicense License)
        {
            Dictionary<string, DateTime> licensedUsers = ConnectSPLicense.GetAllLicensedUsers();

            // An empty key is shown as a trial: the company reads Trial in red and both counts
            // read 0, whatever the user dictionary holds.
            if (!String.IsNullOrEmpty(License.LicenseKey))
            {
                this.ui_License.Text = License.LicenseKey;
                this.ui_CompanyName.Text = String.Format(this.ui_CompanyName.Text, License.CompanyName);
                this.ui_Licenses.Text = String.Format(this.ui_Licenses.Text, licensedUsers.Count.ToString());
                this.ui_LicensesAvailable.Text = String.Format(this.ui_LicensesAvailable.Text, (License.TotalLicenses - licensedUsers.Count).ToString());
            }
            else
            {
                this.ui_License.Text = String.Empty;
                this.ui_CompanyName.Text = String.Format(this.ui_CompanyName.Text, "Trial");
                this.ui_Licenses.Text = String.Format(this.ui_Licenses.Text, "0");
                this.ui_LicensesAvailable.Text = String.Format(this.ui_LicensesAvailable.Text, "0");
                this.ui_CompanyName.ForeColor = Color.Red;
            }
            // ToShortDateString formats by the current thread culture.
            this.ui_DateInstalled.Text = String.Format(this.ui_DateInstalled.Text, License.DateInstalled.ToShortDateString());
            this.ui_DateExpires.Text = String.Format(this.ui_DateExpires.Text, License.DateExpires.ToShortDateString());
            
            // Red marks more licensed users than the license allows. For example, 12 users against
            // 10 licenses shows 12 used and -2 available.
            if (licensedUsers.Count > License.TotalLicenses)
            {
                this.ui_Licenses.ForeColor = Color.Red;
            }

            this.ui_ContactEmailAddress.Text = String.IsNullOrEmpty(License.ContactEmail) ? String.Empty: License.ContactEmail;

            List<string> licensedUserDates = new List<string>();
            // Each entry reads "key [short date]", and the entries are joined with a comma and no
            // space.
            foreach (string key in licensedUsers.Keys)
            {
                licensedUserDates.Add(key + " [" + licensedUsers[key].ToShortDateString() + "]");
            }
            this.ui_LicensedUserList.Text = String.Join(",", licensedUserDates.ToArray());
        }

        /// <summary>
        /// Updates the license object with the values in the ASPX form
        /// </summary>
        /// <returns>The updated license object</returns>
        private ConnectSPLicense UpdateLicense()
        {
            ConnectSPLicense license = ConnectSPLicense.GetCurrentLicense();

            // Nothing is saved unless the trimmed key differs from the stored one, so changing
            // only the email is not stored. A new key also resets DateInstalled to today.
            if (license.LicenseKey != this.ui_License.Text.Trim())
            {
                license.LicenseKey = this.ui_License.Text.Trim();
                license.ContactEmail = this.ui_ContactEmailAddress.Text.Trim();
                license.DateInstalled = DateTime.Today;
                license.Update();
            }
            return license;
        }

        /// <summary>
        /// Validates the license key for the license key valid control
        /// </summary>
        protected void ValidateLicenseKey(object source, ServerValidateEventArgs args)
        {
            try
            {
                // The value is trimmed, so surrounding spaces do not affect the result.
                args.IsValid = ConnectSPLicense.IsLicenseKeyValid(args.Value.Trim());
            }
            catch (Exception ex)
            {
                args.IsValid = false;
                SPDiagnosticsService.Local.WriteTrace(
                    0,
                    new SPDiagnosticsCategory(
                        "Elnerex",
                        TraceSeverity.Medium,
                        EventSeverity.Error),
                    TraceSeverity.Medium,
                    "There was an error during license key validation: " + ex.Message,
                    ex.StackTrace);
                // Any exception sets IsValid to false, is written to the SharePoint trace, and is
                // then rethrown, so the request fails instead of showing the validator message.
                throw;
            }
        }
    }
}
