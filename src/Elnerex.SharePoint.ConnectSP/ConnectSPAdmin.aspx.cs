/*
 * Runs a SharePoint Central Administration page that shows the stored license and lets an
 * administrator change the license key, contact email, display and compatibility flags, and the
 * list of licensed users. OnInit wires the buttons and puts resource format strings into the
 * summary labels, and UpdateForm later fills those strings in from ConnectSPLicense and binds the
 * user grid. On submit, UpdateLicense saves the license. It then applies the semicolon-separated
 * "removeUsers" and "addUsers" request values to the user list, writing it to the Central
 * Administration application and to each content web application. Sorting and paging go back
 * through BindUserView, which keeps the sort direction and column in ViewState between postbacks.
 * The people picker adds lower-cased logins to a hidden field and expands security groups
 * recursively through ResolveGroup.
 */
using System;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Data;
using System.Collections.Generic;
using System.ServiceModel;
using System.Linq;
using System.Security.Principal;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.ApplicationPages;

namespace Elnerex.SharePoint.ConnectSP
{
    public class ConnectSPAdmin : GlobalAdminPageBase
    {
        /// <summary>
        /// Result of UpdateLicense. NONE is the working value while user changes are being applied,
        /// and only FAILED and OVERLIMIT keep the page open with a red message.
        /// </summary>
        private enum LicenseUpdateStatus
        {
            NONE = -1,
            FAILED = 0,
            SUCCESS = 1,
            OVERLIMIT = 2
        }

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
        protected InputFormSection Admin_DisplayMessagesSection;
        protected InputFormControl Admin_DisplayMessagesControl;
        protected InputFormCheckBox ShowLicenseExpiryCheckBox;
        protected InputFormCheckBox ShowOverLimitWarningsCheckBox;
        protected InputFormSection Admin_CompatibilitySection;
        protected InputFormControl Admin_CompatibilityControl;
        protected InputFormCheckBox CompatibilityModeCheckBox;
        protected SPGridView ui_LicensedUserView;
        protected Button AddNewUserButton;
        protected PeopleEditor Picker;
        /// <summary>
        /// Receives lower-cased logins, each followed by ";", which AddNewUserButton_Click appends
        /// as the picker resolves users and groups.
        /// </summary>
        protected HtmlInputHidden NewUsersHidden;
        protected Label UpdateMessageLabel;
        protected Label AddNewUserLabel;
        protected HtmlInputHidden NoUserFoundText;
        protected HtmlInputHidden NewUserConfirmation;
        protected HtmlInputHidden ConfirmMsgContinue;
        /// <summary>
        /// Licenses still free (TotalLicenses minus licensed users), written by UpdateForm. It is
        /// "0" when no license key is stored.
        /// </summary>
        protected HtmlInputHidden ui_AvailableLicensesHidden;
        /// <summary>
        /// Overwritten for each picker entity handled: "1" for a single user, or the number of
        /// logins resolved for a group.
        /// </summary>
        protected HtmlInputHidden ui_NewUserCountHidden;
        protected HtmlInputHidden ui_Admin_NewUsersOverlimitMessage;
        protected HtmlInputHidden ui_Admin_ConfirmUserText;
        /// <summary>
        /// Semicolon-joined logins of every licensed user, not only the current grid page.
        /// BindUserView rewrites it on each bind.
        /// </summary>
        protected HtmlInputHidden ui_ExistingUserLogins;

        protected string UserListDialogTitle;
        protected string SubmitHeader;
        protected string StayText;
        protected string ExitText;
        protected string NewUserRowHeader;
        protected string RemoveRowHeader;
        protected string NewUsersOverlimitMessageHeader;
        protected string OKText;
        protected string CancelText;
        protected string ErrorHeaderText;

        /// <summary>
        /// Local claim provider manager used by GetClaimForAdUserId. When it is null, that method
        /// hands back the plain login.
        /// </summary>
        private SPClaimProviderManager mgr = SPClaimProviderManager.Local;

        /// <summary>
        /// Runs on every request, before view state is restored. The summary labels receive raw
        /// resource strings with "{0}" placeholders here, and UpdateForm later fills them with
        /// String.Format.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            this.btnSubmitTop.Click += new EventHandler(btnSubmitTop_Click);
            this.btnCancelTop.Click += new EventHandler(btnCancelTop_Click);

            this.ui_CompanyName.Text = Localization.GetResourceString("Admin_LicensedToText");
            this.ui_Licenses.Text = Localization.GetResourceString("Admin_LicensesUsedText");
            this.ui_LicensesAvailable.Text = Localization.GetResourceString("Admin_LicensesAvailableText");
            this.ui_DateInstalled.Text = Localization.GetResourceString("Admin_InstallationDateText");
            this.ui_DateExpires.Text = Localization.GetResourceString("Admin_ExpirationDateText");
            this.UserListDialogTitle = Localization.GetResourceString("Admin_UserListDialogTitle");
            this.SubmitHeader = Localization.GetResourceString("Admin_SubmitHeader");
            this.StayText = Localization.GetResourceString("Admin_StayText");
            this.ExitText = Localization.GetResourceString("Admin_ExitText");
            this.NewUserRowHeader = Localization.GetResourceString("Admin_NewUserRowHeader");
            // The remove-column header embeds a select-all checkbox that calls the client-side
            // splA.selectAllUsers function. The formatted result is trimmed.
            this.RemoveRowHeader = String.Format(Localization.GetResourceString("Admin_RemoveHeader"), "<input type='checkbox' onclick='javascript:splA.selectAllUsers();' />").Trim() ;
            this.NewUsersOverlimitMessageHeader = Localization.GetResourceString("Admin_NewUsersOverlimitMessageHeader");
            this.OKText = Localization.GetResourceString("Client_OKText");
            this.CancelText = Localization.GetResourceString("Client_CancelText");
            this.ErrorHeaderText = Localization.GetResourceString("Client_ErrorDialogTitle");
            this.ui_LicensedUserView.PagerSettings.FirstPageText = Localization.GetResourceString("Admin_PagerFirstPageText");
            this.ui_LicensedUserView.PagerSettings.LastPageText = Localization.GetResourceString("Admin_PagerLastPageText");

        }

        /// <summary>
        /// Section titles, descriptions and labels are set only on the first request, and the form
        /// is then filled from the stored license. On postbacks these values come from view state.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            if (!this.Page.IsPostBack)
            {
                this.AdminPage_Title.Text = Localization.GetResourceString("AdminPage_Title");
                this.AdminPage_TitleInTitleArea.Text = Localization.GetResourceString("AdminPage_Title");
                this.AdminPage_Description.Text = Localization.GetResourceString("AdminPage_Description");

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
                this.Admin_CurrentLicenseSectionTitle.Description = Localization.GetResourceString("Admin_CurrentLicenseSectionDesc");

                this.ui_LicensedUserListSection.Title = Localization.GetResourceString("Admin_LicensedUsersSectionTitle");
                this.ui_LicensedUserListSection.Description = Localization.GetResourceString("Admin_LicensedUsersSectionDesc");

                this.Admin_DisplayMessagesSection.Title = Localization.GetResourceString("Admin_DisplayMessagesTitle");
                this.Admin_DisplayMessagesSection.Description = Localization.GetResourceString("Admin_DisplayMessagesDescription");
                this.ShowLicenseExpiryCheckBox.LabelText = Localization.GetResourceString("Admin_ShowLicenseWarnings");
                this.ShowOverLimitWarningsCheckBox.LabelText = Localization.GetResourceString("Admin_ShowOverLimitWarnings");

                this.Admin_CompatibilitySection.Title = Localization.GetResourceString("Admin_CompatibilityTitle");
                this.Admin_CompatibilitySection.Description = Localization.GetResourceString("Admin_CompatibilityDescription");
                this.CompatibilityModeCheckBox.LabelText = Localization.GetResourceString("Admin_CompatibilityText");

                this.AddNewUserButton.Text = Localization.GetResourceString("Admin_AddUsersText");
                this.AddNewUserLabel.Text = Localization.GetResourceString("Admin_AddUserTitle");
                // The confirmation text is formatted with the add-users button caption, so the
                // button text must be set on the line above first.
                this.ui_Admin_ConfirmUserText.Value = String.Format(Localization.GetResourceString("Admin_ConfirmUserText"), AddNewUserButton.Text);

                UpdateForm(ConnectSPLicense.GetCurrentLicense());
            }
            else
            {
                // Every postback shows the licensed-user section expanded, for example after
                // sorting, paging or adding users.
                this.ui_LicensedUserListSection.Collapsed = false;
            }
        }

        void btnCancelTop_Click(object sender, EventArgs e)
        {
            Response.Redirect("/");
        }

        /// <summary>
        /// IsValid covers the required-field validators and the license key custom validator. When
        /// validation fails, no update is made and the form is just refilled.
        /// </summary>
        void btnSubmitTop_Click(object sender, EventArgs e)
        {
            if (this.IsValid)
            {
                LicenseUpdateStatus witStatus = UpdateLicense();

                if (witStatus == LicenseUpdateStatus.FAILED)
                {
                    this.UpdateMessageLabel.Text = "<BR/>" + Localization.GetResourceString("Admin_LicenseUpdateFailed");
                    this.UpdateMessageLabel.ForeColor = System.Drawing.Color.Red;
                }
                else if(witStatus == LicenseUpdateStatus.OVERLIMIT)
                {
                    this.UpdateMessageLabel.Text = "<BR/>" + Localization.GetResourceString("Admin_LicenseUpdateOverlimitUsers");
                    this.UpdateMessageLabel.ForeColor = System.Drawing.Color.Red;

                }
                else
                {
                    // On success the response is not ended (endResponse false). The return skips
                    // the relabeling and UpdateForm call below.
                    Response.Redirect("/default.aspx", false);
                    return;
                }
        
            }

            // Restores the raw format strings before UpdateForm runs. After a postback the labels
            // may hold text already formatted on the previous render, which has no "{0}" left for
            // String.Format to fill.
            this.ui_CompanyName.Text = Localization.GetResourceString("Admin_LicensedToText");
            this.ui_Licenses.Text = Localization.GetResourceString("Admin_LicensesUsedText");
            this.ui_LicensesAvailable.Text = Localization.GetResourceString("Admin_LicensesAvailableText");
            this.ui_DateInstalled.Text = Localization.GetResourceString("Admin_InstallationDateText");
            this.ui_DateExpires.Text = Localization.GetResourceString("Admin_ExpirationDateText");

            UpdateForm(ConnectSPLicense.GetCurrentLicense());
        }

        /// <summary>
        /// Copies the license and the licensed-user dictionary into the controls, then binds the
        /// grid last. BindUserView empties the dictionary it binds, so every other use of
        /// LicensedUserDict must come before that call.
        /// </summary>
        private void UpdateForm(ConnectSPLicense License)
        {
            Dictionary<string, DateTime> LicensedUserDict = ConnectSPLicense.GetAllLicensedUsers();

            this.ShowLicenseExpiryCheckBox.Checked = License.ShowLicenseExpiry;
            this.ShowOverLimitWarningsCheckBox.Checked = License.ShowOverLimitWarnings;
            this.CompatibilityModeCheckBox.Checked = License.CompatibilityLevel;

            // A stored key shows real figures. For example, TotalLicenses 10 with 7 licensed users
            // shows 7 used and 3 available, and the hidden field gets "3".
            if (!String.IsNullOrEmpty(License.LicenseKey))
            {
                this.ui_License.Text = License.LicenseKey;
                this.ui_CompanyName.Text = String.Format(this.ui_CompanyName.Text, License.CompanyName);
                this.ui_Licenses.Text = String.Format(this.ui_Licenses.Text, LicensedUserDict.Count.ToString());
                this.ui_LicensesAvailable.Text = String.Format(this.ui_LicensesAvailable.Text, (License.TotalLicenses - LicensedUserDict.Count).ToString());
                this.ui_AvailableLicensesHidden.Value = (License.TotalLicenses - LicensedUserDict.Count).ToString();
                // Uses Replace rather than String.Format, and only the "{0}" token is substituted.
                this.Admin_CurrentLicenseSectionTitle.Description = this.Admin_CurrentLicenseSectionTitle.Description.Replace("{0}", License.CompanyName);
            }
            else
            {
                this.ui_License.Text = String.Empty;
                this.ui_CompanyName.Text = String.Format(this.ui_CompanyName.Text, "Trial");
                this.ui_Licenses.Text = String.Format(this.ui_Licenses.Text, "0");
                this.ui_LicensesAvailable.Text = String.Format(this.ui_LicensesAvailable.Text, "0");
                this.ui_AvailableLicensesHidden.Value = "0";
                this.ui_CompanyName.ForeColor = System.Drawing.Color.Red;
                this.Admin_CurrentLicenseSectionTitle.Description = this.Admin_CurrentLicenseSectionTitle.Description.Replace("{0}", "Trial");
            }

            this.ui_DateInstalled.Text = String.Format(this.ui_DateInstalled.Text, License.DateInstalled.ToShortDateString());
            this.ui_DateExpires.Text = String.Format(this.ui_DateExpires.Text, License.DateExpires.ToShortDateString());

            // Turns the available count red once licensed users reach the total. For example, 10
            // of 10 gives 0 available in red.
            if ((LicensedUserDict.Count >= License.TotalLicenses))
            {
                this.ui_LicensesAvailable.ForeColor = System.Drawing.Color.Red;
            }

            // A license that expires today or earlier shows its expiry date in bold red.
            if (License.DateExpires <= DateTime.Today)
            {
                this.ui_DateExpires.ForeColor = System.Drawing.Color.Red;
                this.ui_DateExpires.Font.Bold = true;
            }

            this.ui_ContactEmailAddress.Text = String.IsNullOrEmpty(License.ContactEmail) ? String.Empty : License.ContactEmail;

            // Builds a comma-joined text of entries like "login [short date]" from the same
            // dictionary that the grid binds.
            List<String> LicensedUserList = new List<String>(); 
            foreach (string i in LicensedUserDict.Keys)
            {
                LicensedUserList.Add(i + " [" + LicensedUserDict[i].ToShortDateString() + "]");
            }
            this.ui_LicensedUserList.Text = String.Join(",", LicensedUserList.ToArray());

            //Bind the ui_LicensedUserView
            BindUserView(LicensedUserDict, SortDirection.Ascending, "Key", true, ui_LicensedUserView.PageIndex);
        }

        /// <summary>
        /// Saves the form's license settings first, then applies the requested user removals and
        /// additions. It returns SUCCESS when there are no user changes or when every write
        /// succeeds. It returns OVERLIMIT when an addition hits TotalLicenses, and FAILED when
        /// writing the user list throws.
        /// </summary>
        private LicenseUpdateStatus UpdateLicense()
        {
            // Empties the picker so entities chosen for this submission are not shown again after
            // the postback.
            this.Picker.Entities.Clear(); //Reset the list

            LicenseUpdateStatus witStatus = LicenseUpdateStatus.NONE;
            Boolean retries = false;

            ConnectSPLicense License = ConnectSPLicense.GetCurrentLicense();

            // Only a changed key is stored. It is HTML-encoded, and the installation date is reset
            // to today.
            if (License.LicenseKey != this.ui_License.Text.Trim())
            {
                License.LicenseKey = this.Server.HtmlEncode(this.ui_License.Text.Trim());
                License.DateInstalled = DateTime.Today;
                retries = true;
            }

            License.ContactEmail = this.Server.HtmlEncode(this.ui_ContactEmailAddress.Text.Trim());
            License.ShowLicenseExpiry = this.ShowLicenseExpiryCheckBox.Checked;
            License.ShowOverLimitWarnings = this.ShowOverLimitWarningsCheckBox.Checked;
            License.CompatibilityLevel = this.CompatibilityModeCheckBox.Checked;
            License.Update();
            witStatus = LicenseUpdateStatus.SUCCESS;

            //Reload the license if it has a new license key
            if (retries)
            {
                // Re-reading after Update means the TotalLicenses limit used below comes from the
                // license as stored with the new key.
                License = ConnectSPLicense.GetCurrentLicense();
            }

            // Each value is split on ";" with empty entries dropped, so a missing field or a value
            // such as "a;;b;" gives an empty array or ["a","b"].
            String[] RemovedUsers = string.IsNullOrEmpty(this.Request["removeUsers"] ?? "") ? new String[0] : (this.Request["removeUsers"] ?? "").Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            String[] NewUsers = string.IsNullOrEmpty(this.Request["addUsers"] ?? "") ? new String[0] : (this.Request["addUsers"] ?? "").Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            //If there are any licensed users that should be removed, and/or new users to add, then...
            if (RemovedUsers.Length > 0 || NewUsers.Length > 0)
            {
                // Switches back to NONE so that the outcome of the user changes decides the
                // result, not the earlier settings save.
                witStatus = LicenseUpdateStatus.NONE;
                Int32 MaxLicenses = License.TotalLicenses;
                // Works on every known user from GetAllUsers, keyed by lower-case login. Its count
                // is the starting number of licenses in use.
                Dictionary<String, User> AllUsersDict = ConnectSPLicense.GetAllUsers();
                Int32 LicensedUserCount = AllUsersDict.Count;

                try
                {
                    // Only logins actually present lower the count. Unknown logins are ignored.
                    foreach (String user in RemovedUsers)
                    {
                        if (AllUsersDict.ContainsKey(user.ToLower()))
                        {
                            AllUsersDict.Remove(user.ToLower());
                            LicensedUserCount--;
                        }
                    }

                    foreach (String key in NewUsers)
                    {

                        // The limit is checked before the duplicate check. Example: limit 5, 4
                        // users, 1 removed (3 left), 3 new logins. The first two bring the count
                        // to 5, and the third stops the loop with OVERLIMIT. The two already added
                        // are still written below.
                        if (LicensedUserCount >= MaxLicenses)
                        {
                            witStatus = LicenseUpdateStatus.OVERLIMIT;
                            break; //No sense going any further.
                        }
                        else if (!AllUsersDict.ContainsKey(key.ToLower()))
                        {
                            // New users start locked and with no sites, and are stored under their
                            // lower-case login.
                            User newUser = new User();
                            newUser.ID = key.ToLower();
                            newUser.Sites = new Dictionary<String, Site>();
                            newUser.IsLocked = true;

                            AllUsersDict.Add(key.ToLower(), newUser);
                            LicensedUserCount++;
                        }
                    }

                    try
                    {
                        SPAdministrationWebApplication caAdminApp = SPAdministrationWebApplication.Local;
                        // The same user dictionary is written to Central Administration first and
                        // then to each content web application.
                        ConnectSPLicense.SetLicensedUsers(caAdminApp, AllUsersDict);

                        SPWebApplicationCollection webApps = SPWebService.ContentService.WebApplications;
                        foreach (SPWebApplication webApp in webApps)
                        {
                            try
                            {
                                ConnectSPLicense.SetLicensedUsers(webApp, AllUsersDict);
                            }
                            catch
                            {
                                // A failure in one web application marks the result FAILED but
                                // does not stop the writes to the others, unless Common.THROW_ERR
                                // rethrows.
                                witStatus = LicenseUpdateStatus.FAILED;
                                if (Common.THROW_ERR) throw;
                            }
                        }

                        // Only a status still at NONE becomes SUCCESS, so an earlier OVERLIMIT or
                        // FAILED is kept.
                        if (witStatus == LicenseUpdateStatus.NONE)
                        {
                            witStatus = LicenseUpdateStatus.SUCCESS;
                        }
                    }
                    catch (Exception)
                    {
                        witStatus = LicenseUpdateStatus.FAILED;
                        if (Common.THROW_ERR) throw;
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }

            return witStatus;
        }
       
        /// <summary>
        /// Server-side check of the entered key through ConnectSPLicense.IsLicenseKeyValid. If that
        /// call throws, the key counts as invalid. The error is written to the event log (id 50006)
        /// and to the SharePoint diagnostics trace with its message and stack trace.
        /// </summary>
        protected void ValidateLicenseKey(object source, ServerValidateEventArgs args)
        {
            try
            {
                args.IsValid = ConnectSPLicense.IsLicenseKeyValid(args.Value.Trim());
            }
            catch (Exception e)
            {
                EventProvider.WriteInformation("New license key entered is invalid. Please check MindManager Server admin page.", 50006);
                args.IsValid = false;

                SPDiagnosticsService diag = SPDiagnosticsService.Local;
                diag.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Medium, EventSeverity.Error), TraceSeverity.Medium,
                "There was an error during license key validation: " + e.Message, e.StackTrace);

                if (Common.THROW_ERR) throw;
            }
        }

        /// <summary>
        /// Encodes a Windows logon name as a claim string: a UserLogonName claim with an XML Schema
        /// string value type and a Windows original issuer. If there is no manager, or encoding
        /// throws and Common.THROW_ERR is off, the plain login is returned.
        /// </summary>
        private String GetClaimForAdUserId(string login)
        {
            if (mgr == null) return login;

            try
            {
                SPClaim idClaim = new SPClaim(SPClaimTypes.UserLogonName, login, "http://www.w3.org/2001/XMLSchema#string", SPOriginalIssuers.Format(SPOriginalIssuerType.Windows));
                return mgr.EncodeClaim(idClaim);
            }
            catch (System.Exception)
            {
                if (Common.THROW_ERR) throw;
                return login;
            }
        }

        /// <summary>
        /// Handles only resolved picker entities whose key is not already in NewUsersHidden. Users
        /// are appended directly. Security groups are expanded through ResolveGroup against the
        /// current web, with up to 10000 principals per group lookup.
        /// </summary>
        protected void AddNewUserButton_Click(object o, EventArgs e)
        {
            if (this.Picker.ResolvedEntities.Count > 0)
            {
                string entityType;
                List<string> users;
                foreach (PickerEntity entity in this.Picker.ResolvedEntities)
                {
                    if (!this.NewUsersHidden.Value.Contains(entity.Key + ";"))
                    {
                        // The PrincipalType entity data is compared by its enum name. Entity types
                        // other than User and SecurityGroup are skipped.
                        entityType = entity.EntityData["PrincipalType"].ToString();
                        if (entityType.Equals(SPPrincipalType.User.ToString()))
                        {
                            this.NewUsersHidden.Value += entity.Key.ToLower() + ";";
                            this.ui_NewUserCountHidden.Value = "1";
                        }
                        else if (entityType.Equals(SPPrincipalType.SecurityGroup.ToString()))
                        {
                            users = new List<string>();
                            try
                            {
                                ResolveGroup(SPContext.Current.Web, entity.Key.ToLower(), 10000, users);
                                foreach (var i in users)
                                {
                                    // Logins already in the hidden list are not added twice. The
                                    // count below still includes every login the group resolved
                                    // to.
                                    if (!this.NewUsersHidden.Value.Contains(i + ";"))
                                    {
                                        this.NewUsersHidden.Value += i.ToLower() + ";";
                                    }
                                }
                                this.ui_NewUserCountHidden.Value = users.Count.ToString();
                            }
                            finally
                            {
                                users.Clear();
                                users = null;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lives for one page instance, so it starts empty on each request. A group already
        /// expanded in that request, including one reached again through nesting, is skipped. This
        /// also stops groups that contain each other from recursing without end.
        /// </summary>
        private List<string> resolvedGroups = new List<string>(); // groups nested in each other are resolved once

        /// <summary>
        /// Adds the group's non-group members to users, without duplicates, and recurses into
        /// member security groups. The group name is recorded before the lookup, so a cycle stops
        /// at the second visit. The returned flag comes from this group's own GetPrincipalsInGroup
        /// call only, and the flags of nested calls are not combined into it.
        /// </summary>
        private Boolean ResolveGroup(SPWeb w, string name, int maxCount, List<string> users)
        {
            Boolean bMaxCountReached = false;
            String userLogin = "";
            if (resolvedGroups.Contains(name)) return bMaxCountReached;
            resolvedGroups.Add(name);
            SPPrincipalInfo[] principals = SPUtility.GetPrincipalsInGroup(w, name, maxCount, out bMaxCountReached);
            foreach (SPPrincipalInfo i in principals)
            {
                userLogin = i.LoginName.ToLower();
                if (i.PrincipalType == SPPrincipalType.SecurityGroup)
                {
                    ResolveGroup(w, userLogin, maxCount, users);
                }
                else
                {
                    if (!users.Contains(userLogin))
                    {
                        users.Add(userLogin);
                    }
                }
            }
            return bMaxCountReached;
        }

        /// <summary>
        /// Cell 1 holds the date a user was licensed. An unset date, DateTime.MinValue, is shown
        /// blank. Rows whose text is not a date, such as the header, fail to parse and are ignored
        /// unless Common.THROW_ERR rethrows.
        /// </summary>
        protected void ui_LicensedUserView_OnRowDataBound(Object sender, GridViewRowEventArgs e)
        {
            try
            {
                if (DateTime.Parse(e.Row.Cells[1].Text).Equals(DateTime.MinValue))
                {
                    e.Row.Cells[1].Text = "";
                }
            }
            catch (System.Exception) { if (Common.THROW_ERR) throw; }
        }

        /// <summary>
        /// Reloads the users and lets BindUserView flip the stored direction (LockDirection false),
        /// so the grid's own e.SortDirection only counts on the first sort.
        /// </summary>
        protected void ui_LicensedUserView_Sorting(Object sender, GridViewSortEventArgs e)
        {
            Dictionary<string, DateTime> LicensedUserDict = ConnectSPLicense.GetAllLicensedUsers();
            BindUserView(LicensedUserDict, e.SortDirection, e.SortExpression, false, this.ui_LicensedUserView.PageIndex);
        }

        protected void ui_LicensedUserView_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            Dictionary<string, DateTime> LicensedUserDict = ConnectSPLicense.GetAllLicensedUsers();

            SortDirection CurrentDirection = SortDirection.Ascending;
            if (this.ViewState["SortDirection"] != null)
            {
                CurrentDirection = (SortDirection)this.ViewState["SortDirection"];
            }

            // Paging keeps the stored direction and column (LockDirection true). Appending ""
            // turns a missing SortExpression into an empty string, which BindUserView treats as
            // "Key".
            BindUserView(LicensedUserDict, CurrentDirection, this.ViewState["SortExpression"] + "", true, e.NewPageIndex);
        }

        /// <summary>
        /// Sorts the dictionary, binds the grid on the requested page and marks the sorted column
        /// with an icon. ViewState holds the direction and column between postbacks. On the first
        /// bind the given direction is stored. Afterwards an unlocked call flips the stored
        /// direction: a stored Ascending plus a header click gives Descending.
        /// </summary>
        private void BindUserView(Dictionary<string, DateTime> LicensedUserDict, SortDirection CurrentDirection, string SortExpression, Boolean LockDirection, int PageIndex)
        {
            try
            {
                SortDirection priorDirection = CurrentDirection;
                if (this.ViewState["SortDirection"] == null)
                {
                    this.ViewState.Add("SortDirection", CurrentDirection);
                }
                else
                {
                    priorDirection = (SortDirection)this.ViewState["SortDirection"];
                    if (!LockDirection)
                    {
                        CurrentDirection = priorDirection.Equals(SortDirection.Descending) ? SortDirection.Ascending : SortDirection.Descending;
                    }
                    this.ViewState["SortDirection"] = CurrentDirection;
                }

                if (String.IsNullOrEmpty(SortExpression))
                {
                    SortExpression = "Key";
                }
                if (this.ViewState["SortExpression"] == null)
                {
                    this.ViewState.Add("SortExpression", SortExpression);
                }
                else
                {
                    this.ViewState["SortExpression"] = SortExpression;
                }

                Int32 colIndex = 0;
                // "Key" orders by login. "Value" orders by licensed date, with ties broken by
                // login ascending in both directions. Any other expression leaves the order
                // unchanged and puts the icon on column 0.
                if (SortExpression == "Key")
                {
                    if (CurrentDirection.Equals(SortDirection.Ascending))
                    {
                        LicensedUserDict = LicensedUserDict.OrderBy(entry => entry.Key).ToDictionary(pair => pair.Key, pair => pair.Value);
                    }
                    else
                    {
                        LicensedUserDict = LicensedUserDict.OrderByDescending(entry => entry.Key).ToDictionary(pair => pair.Key, pair => pair.Value);
                    }
                }
                else if (SortExpression == "Value")
                {
                    colIndex = 1;
                    if (CurrentDirection.Equals(SortDirection.Ascending))
                    {
                        LicensedUserDict = LicensedUserDict.OrderBy(entry => entry.Value).ThenBy(entry => entry.Key).ToDictionary(pair => pair.Key, pair => pair.Value);
                    }
                    else
                    {
                        LicensedUserDict = LicensedUserDict.OrderByDescending(entry => entry.Value).ThenBy(entry => entry.Key).ToDictionary(pair => pair.Key, pair => pair.Value);
                    }
                }

                this.ui_LicensedUserView.PageIndex = PageIndex;
                // Clearing the pager template makes the grid fall back to its default pager, using
                // the first and last page texts set in OnInit.
                this.ui_LicensedUserView.PagerTemplate = null;
                this.ui_LicensedUserView.DataSource = LicensedUserDict;
                this.ui_LicensedUserView.DataBind();
                // Must come after DataBind, because the header row only exists once the grid has
                // been bound. If there is no header row, the error is handled by the catch below.
                AddSortIcon(colIndex, CurrentDirection);
                this.ui_ExistingUserLogins.Value = String.Join(";", LicensedUserDict.Keys.ToArray());
            }
            catch (System.Exception) { if (Common.THROW_ERR) throw; }
            finally
            {
                // Empties the dictionary that was bound. This is the sorted copy, or the caller's
                // own dictionary when the column matches neither "Key" nor "Value", so callers
                // must be finished with it before calling.
                LicensedUserDict.Clear();
                LicensedUserDict = null;
            }
        }

        /// <summary>
        /// Adds a sort-direction image to the header cell of the sorted column. Ascending shows
        /// sort_down.gif and descending shows sort_up.gif.
        /// </summary>
        private void AddSortIcon(int colIndex, SortDirection SortDir)
        {
            String sortImgURL = "/_layouts/elnerex/images/sort_up.gif";
            if (SortDir.Equals(SortDirection.Ascending))
            {
                sortImgURL = "/_layouts/elnerex/images/sort_down.gif";
            }

            System.Web.UI.WebControls.Image SortIcon = new System.Web.UI.WebControls.Image();
            SortIcon.ImageUrl = sortImgURL;
            SortIcon.ImageAlign = ImageAlign.AbsMiddle;

            this.ui_LicensedUserView.HeaderRow.Cells[colIndex].Controls.Add(SortIcon);
        }
    }
}
