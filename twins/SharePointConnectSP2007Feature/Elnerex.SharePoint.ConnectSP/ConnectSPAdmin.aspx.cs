/*
 * Runs the central administration page for the product license. Every load fills page titles,
 * section titles, labels and validator messages from localized resources and wires the Submit and
 * Cancel buttons. On the first request only, it writes the current license and the licensed-user
 * list into the form. Several label resources are format templates whose placeholder UpdateForm
 * fills with license values. Submit saves a changed key only when page validation passes. Submit
 * and Cancel both end by redirecting to the operations page.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.ApplicationPages;

namespace Elnerex.SharePoint.ConnectSP
{
   public class ConnectSPAdmin : GlobalAdminPageBase
    {

        protected InputFormTextBox ui_License;
        protected InputFormTextBox ui_ContactEmailAddress;
        protected Button btnSubmitTop;
        protected Button btnCancelTop;
        protected Button btnApplyTop;
        protected Label ui_Licenses;
        protected Label ui_LicensesAvailable;
        protected Label ui_CompanyName;
        protected Label ui_LicensedUserList;
        protected Label ui_DateExpires;
        protected Label ui_DateInstalled;
        protected Literal AdminPage_Title;
        protected Literal AdminPage_TitleInTitleArea;
        protected Literal AdminPage_Description;
        protected InputFormSection Admin_ContactEmailTitle;
        protected InputFormControl Admin_ContactEmailLabel;
        protected InputFormRequiredFieldValidator ui_emailAddressRequired;
        protected InputFormSection Admin_LicenseKeyTitle;
        protected InputFormControl Admin_LicenseKeyLabel;
        protected InputFormRequiredFieldValidator ReqValtxtConfigurationSiteURL;
        protected InputFormCustomValidator ui_licenseKeyValidator;
        protected InputFormSection Admin_CurrentLicenseSectionTitle;
        protected InputFormSection ui_LicensedUserListSection;

        /// <summary>
        /// Every load, postbacks included, resets the labels to their raw resource templates before
        /// any formatting happens.
        /// </summary>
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

            // Event handlers are not kept between requests, so they are attached again on every
            // load, postbacks included.
            btnSubmitTop.Click += new EventHandler(btnSubmitTop_Click);
            btnCancelTop.Click += new EventHandler(btnCancelTop_Click);
            if (!Page.IsPostBack)
            {
                // This runs only on the first request. UpdateForm formats the current label text,
                // and the template placeholder is gone once that text has been formatted.
                UpdateForm(ConnectSPLicense.GetCurrentLicense());
            }
        }

        private void btnCancelTop_Click(object sender, EventArgs e)
        {
            Response.Redirect("/_admin/operations.aspx");
        }

        private void btnSubmitTop_Click(object sender, EventArgs e)
        {
            // The redirect below runs even when validation fails; in that case nothing is saved.
            if (IsValid)
            {
                UpdateLicense();
            }
            Response.Redirect("/_admin/operations.aspx");
        }

        private void UpdateForm(ConnectSPLicense License)
        {
            Dictionary<string, DateTime> LicensedUsers = ConnectSPLicense.GetAllLicensedUsers();
            // With a key present, the used count is the number of licensed users and the available
            // count is TotalLicenses minus that number. For example, 10 licenses and 12 users
            // shows 12 used and -2 available, and the used label turns red further down. Without a
            // key, the company label shows "Trial" in red and both counts show zero.
            if (!string.IsNullOrEmpty(License.LicenseKey))
            {
                ui_License.Text = License.LicenseKey;
                ui_CompanyName.Text = string.Format(ui_CompanyName.Text, License.CompanyName);
                ui_Licenses.Text = string.Format(ui_Licenses.Text, LicensedUsers.Count.ToString());
                ui_LicensesAvailable.Text = string.Format(ui_LicensesAvailable.Text, (License.TotalLicenses - LicensedUsers.Count).ToString());
            }
            else
            {
                ui_License.Text = string.Empty;
                ui_CompanyName.Text = string.Format(ui_CompanyName.Text, "Trial");
                ui_Licenses.Text = string.Format(ui_Licenses.Text, "0");
                ui_LicensesAvailable.Text = string.Format(ui_LicensesAvailable.Text, "0");
                ui_CompanyName.ForeColor = System.Drawing.Color.Red;
            }
            // Both dates are shown in keyed and trial mode alike, using the current culture's
            // short date format.
            ui_DateInstalled.Text = string.Format(ui_DateInstalled.Text, License.DateInstalled.ToShortDateString());
            ui_DateExpires.Text = string.Format(ui_DateExpires.Text, License.DateExpires.ToShortDateString());
            // The used-licenses label turns red only when users strictly outnumber the licenses;
            // exactly full stays normal.
            if (LicensedUsers.Count > License.TotalLicenses)
            {
                ui_Licenses.ForeColor = System.Drawing.Color.Red;
            }
            ui_ContactEmailAddress.Text = string.IsNullOrEmpty(License.ContactEmail) ? string.Empty : License.ContactEmail;

            List<string> formattedUsers = new List<string>();
            // Each user is written as "name [short date]" and the entries are joined with commas
            // and no spaces, for example "user1 [d1],user2 [d2]".
            foreach (string user in LicensedUsers.Keys) { formattedUsers.Add(user + " [" + LicensedUsers[user].ToShortDateString() + "]"); }
            ui_LicensedUserList.Text = string.Join(",", formattedUsers.ToArray());
        }

        /// <summary>
        /// The license is saved only when the trimmed key differs from the stored key. A save also
        /// replaces the contact email and resets the install date to today. If the key is
        /// unchanged, a new email alone is not persisted.
        /// </summary>
        private ConnectSPLicense UpdateLicense()
        {
            ConnectSPLicense License = ConnectSPLicense.GetCurrentLicense();

            if (License.LicenseKey != ui_License.Text.Trim())
            {
                License.LicenseKey = ui_License.Text.Trim();
                License.ContactEmail = ui_ContactEmailAddress.Text.Trim();
                License.DateInstalled = DateTime.Today;
                License.Update();
            }
            return License;
        }

        /// <summary>
        /// Any exception thrown while trimming or checking the key makes the key count as invalid.
        /// </summary>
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
}
