/*
 * Central Administration page that shows the add-in's current license and lets an administrator
 * change the license key, the contact email, the two warning flags and the list of licensed users.
 * OnInit sets labels to format templates and OnLoad fills resource text, then calls UpdateForm on
 * the first request. On submit, UpdateLicense saves the license settings and applies the
 * semicolon-separated addUsers and removeUsers request fields to the user dictionary. It writes
 * that dictionary to the Central Administration web application and then to each content web
 * application. BindUserView binds the licensed-user grid and keeps the sort direction and
 * expression in ViewState across sorting and paging postbacks. AddNewUserButton_Click turns
 * people-picker entries into claims in a hidden field, expanding security groups through
 * ResolveGroup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.ApplicationPages;
using Microsoft.SharePoint.Utilities;
using Elnerex.SharePoint.ConnectSP;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web;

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
        protected InputFormSection Admin_DisplayMessagesSection;
        protected InputFormControl Admin_DisplayMessagesControl;
        protected InputFormCheckBox ShowLicenseExpiryCheckBox;
        protected InputFormCheckBox ShowOverLimitWarningsCheckBox;
        protected SPGridView ui_LicensedUserView;
        protected Button AddNewUserButton;
        protected PeopleEditor Picker;
        protected HtmlInputHidden NewUsersHidden;
        protected Label UpdateMessageLabel;
        protected Label AddNewUserLabel;
        protected HtmlInputHidden NoUserFoundText;
        protected HtmlInputHidden NewUserConfirmation;
        protected HtmlInputHidden ConfirmMsgContinue;
        /// <summary>
        /// Holds TotalLicenses minus the number of licensed users, or "0" when no key is stored, so
        /// it can be negative when users exceed licenses (for example 10 licenses and 12 users
        /// gives -2).
        /// </summary>
        protected HtmlInputHidden ui_AvailableLicensesHidden;
        /// <summary>
        /// Set to "1" for a single user, or to the number of members resolved for a group, by the
        /// last entity handled in AddNewUserButton_Click; it is not a running total.
        /// </summary>
        protected HtmlInputHidden ui_NewUserCountHidden;
        protected HtmlInputHidden ui_Admin_NewUsersOverlimitMessage;
        protected HtmlInputHidden ui_Admin_ConfirmUserText;
        /// <summary>
        /// Semicolon-joined logins of every user bound to the grid, across all pages, written by
        /// BindUserView.
        /// </summary>
        protected HtmlInputHidden ui_ExistingUserLogins;

        /// <summary>
        /// These plain fields are not kept in view state, so OnInit fills them from resources on
        /// every request, postbacks included.
        /// </summary>
        protected string UserListDialogTitle;
        protected string SubmitHeader, StayText, ExitText;
        protected string NewUserRowHeader;
        protected string RemoveRowHeader;
        protected string NewUsersOverlimitMessageHeader;
        protected string OKText;
        protected string CancelText;
        protected string ErrorHeaderText;
        /// <summary>
        /// NONE is both the starting value and the in-progress value while users are written.
        /// FAILED and OVERLIMIT each produce a red message in btnSubmitTop_Click, while SUCCESS and
        /// NONE both redirect.
        /// </summary>
        private enum LicenseUpdateStatus { NONE=-1,FAILED = 0, SUCCESS = 1, OVERLIMIT = 2 };

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Handlers are attached in OnInit so they are in place before postback events are
            // raised later in the lifecycle.
            btnSubmitTop.Click += new EventHandler(btnSubmitTop_Click);
            btnCancelTop.Click += new EventHandler(btnCancelTop_Click);
            // These label texts are format templates with a placeholder that UpdateForm fills with
            // string.Format. They are set here before view state tracking starts, so a formatted
            // value restored from view state on a postback overrides them.
            ui_CompanyName.Text = Localization.GetResourceString("Admin_LicensedToText");
            ui_Licenses.Text = Localization.GetResourceString("Admin_LicensesUsedText");
            ui_LicensesAvailable.Text = Localization.GetResourceString("Admin_LicensesAvailableText");
            ui_DateInstalled.Text = Localization.GetResourceString("Admin_InstallationDateText");
            ui_DateExpires.Text = Localization.GetResourceString("Admin_ExpirationDateText");
            UserListDialogTitle = Localization.GetResourceString("Admin_UserListDialogTitle");
            SubmitHeader = Localization.GetResourceString("Admin_SubmitHeader");
            StayText = Localization.GetResourceString("Admin_StayText");
            ExitText = Localization.GetResourceString("Admin_ExitText");
            NewUserRowHeader = Localization.GetResourceString("Admin_NewUserRowHeader");
            // The resource template gets a select-all checkbox's HTML for its placeholder; the
            // checkbox calls splA.selectAllUsers in the page's script.
            RemoveRowHeader = string.Format(Localization.GetResourceString("Admin_RemoveHeader"), "<input type='checkbox' onclick='javascript:splA.selectAllUsers();' />").Trim();
            NewUsersOverlimitMessageHeader = Localization.GetResourceString("Admin_NewUsersOverlimitMessageHeader");
            OKText = Localization.GetResourceString("Client_OKText");
            CancelText = Localization.GetResourceString("Client_CancelText");          
            ErrorHeaderText = Localization.GetResourceString("Client_ErrorDialogTitle");
            this.ui_LicensedUserView.PagerSettings.FirstPageText = Localization.GetResourceString("Admin_PagerFirstPageText");
            this.ui_LicensedUserView.PagerSettings.LastPageText = Localization.GetResourceString("Admin_PagerLastPageText");
        }

        protected override void OnLoad(EventArgs e)
        {
            // Titles, descriptions, validator messages and button captions are set only on the
            // first request; postbacks rely on the controls keeping these values.
            if (!this.Page.IsPostBack)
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
                Admin_CurrentLicenseSectionTitle.Description = Localization.GetResourceString("Admin_CurrentLicenseSectionDesc");
                ui_LicensedUserListSection.Title = Localization.GetResourceString("Admin_LicensedUsersSectionTitle");
                ui_LicensedUserListSection.Description = Localization.GetResourceString("Admin_LicensedUsersSectionDesc");
                Admin_DisplayMessagesSection.Title = Localization.GetResourceString("Admin_DisplayMessagesTitle");
                Admin_DisplayMessagesSection.Description = Localization.GetResourceString("Admin_DisplayMessagesDescription");
                ShowLicenseExpiryCheckBox.LabelText = Localization.GetResourceString("Admin_ShowLicenseWarnings");
                ShowOverLimitWarningsCheckBox.LabelText = Localization.GetResourceString("Admin_ShowOverLimitWarnings");
                AddNewUserButton.Text = Localization.GetResourceString("Admin_AddUsersText");
                AddNewUserLabel.Text = Localization.GetResourceString("Admin_AddUserTitle");
                // The confirmation text is formatted with the add button's caption, so
                // AddNewUserButton.Text must be set before this line.
                ui_Admin_ConfirmUserText.Value = string.Format(Localization.GetResourceString("Admin_ConfirmUserText"), AddNewUserButton.Text);

                UpdateForm(ConnectSPLicense.GetCurrentLicense());
            }
            else
            {
                // Keeps the licensed-user section expanded after sorting, paging, adding users or
                // a failed submit, so the grid stays visible.
                ui_LicensedUserListSection.Collapsed = false;
            }

            
        }

        private void btnCancelTop_Click(object sender, EventArgs e)
        {
            // Leaves for the site root without saving anything.
            Response.Redirect("/");
        }

        private void btnSubmitTop_Click(object sender, EventArgs e)
        {
            // When a validator fails, nothing is saved and the form is only refilled below.
            if (IsValid)
            {
                LicenseUpdateStatus lus=UpdateLicense();
                if (lus == LicenseUpdateStatus.FAILED)
                {
                    UpdateMessageLabel.Text = "<BR/>"+Localization.GetResourceString("Admin_LicenseUpdateFailed");
                    UpdateMessageLabel.ForeColor = System.Drawing.Color.Red;
                }
                else if(lus == LicenseUpdateStatus.OVERLIMIT)
                {
                    UpdateMessageLabel.Text = "<BR/>"+Localization.GetResourceString("Admin_LicenseUpdateOverlimitUsers");
                    UpdateMessageLabel.ForeColor = System.Drawing.Color.Red;
                }
                else
                {
                    // SUCCESS and NONE both leave the page. Passing false keeps Redirect from
                    // ending the response with an abort, so the return is what stops the label
                    // reset and refill below.
                    Response.Redirect("/default.aspx", false);
                    return;
                }
            }

            // After a postback the labels hold the text formatted on the previous request,
            // restored from view state. Their templates are reset here so UpdateForm formats a
            // placeholder again rather than text that has none.
            ui_CompanyName.Text = Localization.GetResourceString("Admin_LicensedToText");
            ui_Licenses.Text = Localization.GetResourceString("Admin_LicensesUsedText");
            ui_LicensesAvailable.Text = Localization.GetResourceString("Admin_LicensesAvailableText");
            ui_DateInstalled.Text = Localization.GetResourceString("Admin_InstallationDateText");
            ui_DateExpires.Text = Localization.GetResourceString("Admin_ExpirationDateText");

            UpdateForm(ConnectSPLicense.GetCurrentLicense());

        }

        /// <summary>
        /// Fills the form from the given license and the login-to-date dictionary of licensed
        /// users. With a key, TotalLicenses 25 and 20 users, it shows 20 used and 5 available and
        /// stores 5 in the hidden field. The label texts must be unformatted templates when this
        /// runs.
        /// </summary>
        private void UpdateForm(ConnectSPLicense License)
        {
            Dictionary<string, DateTime> ExistingUserDict = ConnectSPLicense.GetAllLicensedUsers();
            this.ShowLicenseExpiryCheckBox.Checked = License.ShowLicenseExpiry;
            this.ShowOverLimitWarningsCheckBox.Checked = License.ShowOverLimitWarnings;
           
            // Without a stored key the page shows a trial state with zero used and zero available,
            // whatever the user dictionary holds.
            if (!string.IsNullOrEmpty(License.LicenseKey))
            {
                this.ui_License.Text = License.LicenseKey;
                ui_CompanyName.Text = string.Format(ui_CompanyName.Text, License.CompanyName);
                ui_Licenses.Text = string.Format(ui_Licenses.Text, ExistingUserDict.Count.ToString());
                ui_LicensesAvailable.Text = string.Format(ui_LicensesAvailable.Text, (License.TotalLicenses - ExistingUserDict.Count).ToString());
                ui_AvailableLicensesHidden.Value = (License.TotalLicenses - ExistingUserDict.Count).ToString();
                // The description uses Replace rather than string.Format, so only the literal
                // "{0}" is substituted; once it has been replaced, later calls leave the
                // description unchanged.
                this.Admin_CurrentLicenseSectionTitle.Description = Admin_CurrentLicenseSectionTitle.Description.Replace("{0}", License.CompanyName);
            }
            else
            {            
                this.ui_License.Text = string.Empty;
                ui_CompanyName.Text = string.Format(ui_CompanyName.Text, "Trial");
                ui_Licenses.Text = string.Format(ui_Licenses.Text, "0");
                ui_LicensesAvailable.Text = string.Format(ui_LicensesAvailable.Text, "0");
                ui_AvailableLicensesHidden.Value = "0";
                ui_CompanyName.ForeColor = System.Drawing.Color.Red;
                this.Admin_CurrentLicenseSectionTitle.Description = Admin_CurrentLicenseSectionTitle.Description.Replace("{0}", "Trial");
            }

            ui_DateInstalled.Text = string.Format(ui_DateInstalled.Text, License.DateInstalled.ToShortDateString());
            ui_DateExpires.Text = string.Format(ui_DateExpires.Text, License.DateExpires.ToShortDateString());
            // Turns red once the count reaches the total, for example 10 users on 10 licenses, and
            // in the trial case whenever TotalLicenses is zero or less.
            if (ExistingUserDict.Count >= License.TotalLicenses) this.ui_LicensesAvailable.ForeColor = System.Drawing.Color.Red;
            // An expiry date of today or earlier is shown in bold red.
            if (License.DateExpires <= DateTime.Today) 
            {
                this.ui_DateExpires.ForeColor = System.Drawing.Color.Red;
                this.ui_DateExpires.Font.Bold = true;
            }

            this.ui_ContactEmailAddress.Text = string.IsNullOrEmpty(License.ContactEmail) ? string.Empty : License.ContactEmail;
            // Builds entries such as "login [date]" with the short date form, joined by commas for
            // the label.
            List<string> users = new List<string>();
            foreach (string key in ExistingUserDict.Keys)
                users.Add(key + " [" + ExistingUserDict[key].ToShortDateString() + "]");
            this.ui_LicensedUserList.Text = string.Join(",", users.ToArray());
            // Rebinds the grid ascending by login with the direction locked, so the stored
            // direction is set rather than flipped, and keeps the grid's current page.
            BindUserView(ExistingUserDict, SortDirection.Ascending, "Key",true, this.ui_LicensedUserView.PageIndex);
        }

        /// <summary>
        /// Saves the key, contact email and warning flags, then applies any user edits posted in
        /// the removeUsers and addUsers request fields. It returns SUCCESS when no user edits were
        /// posted; otherwise it returns the outcome of the user update.
        /// </summary>
        private LicenseUpdateStatus UpdateLicense()
        {
            // Users to add are read from the addUsers request field rather than from the picker,
            // so the picker's entries are dropped.
            this.Picker.Entities.Clear();
            LicenseUpdateStatus LUS=LicenseUpdateStatus.NONE;
            bool NewLicense = false;
            ConnectSPLicense License = ConnectSPLicense.GetCurrentLicense();
            // The comparison uses the trimmed text. A changed key is stored HTML-encoded and
            // resets DateInstalled to today.
            if (License.LicenseKey != this.ui_License.Text.Trim())
            {
                
                License.LicenseKey = base.Server.HtmlEncode(this.ui_License.Text.Trim());
                License.DateInstalled = DateTime.Today;
                NewLicense = true;

            }
            
            // The contact email is also trimmed and HTML-encoded before it is stored.
            License.ContactEmail = base.Server.HtmlEncode(this.ui_ContactEmailAddress.Text.Trim());
            License.ShowLicenseExpiry = this.ShowLicenseExpiryCheckBox.Checked;
            License.ShowOverLimitWarnings = this.ShowOverLimitWarningsCheckBox.Checked;
            License.Update();
            LUS = LicenseUpdateStatus.SUCCESS;
            // After a key change the license is read again, so TotalLicenses used below comes from
            // the saved state and not from the object edited here.
            if (NewLicense)
            {
                License = ConnectSPLicense.GetCurrentLicense();
            }
            // Each field is a semicolon-separated list of logins; empty segments are dropped and a
            // missing field gives an empty array. For example, "a;;b;" yields a and b.
            string[] removeUsers = (string.IsNullOrEmpty(Request["removeUsers"] ?? "")) ? new string[] { } : (Request["removeUsers"] ?? "").ToString().Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries); // Remove users from list
            string[] addUsers = (string.IsNullOrEmpty(Request["addUsers"] ?? "")) ? new string[] { } : (Request["addUsers"] ?? "").ToString().Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries); // Add users to list

            // With no user edits posted, LUS stays SUCCESS and no web application is touched.
            if (removeUsers.Length > 0 || addUsers.Length > 0)
            {
                // Resets the status to NONE so that only a complete write can turn it into
                // SUCCESS, while OVERLIMIT or FAILED set during the work are kept.
                LUS = LicenseUpdateStatus.NONE;
                int MaxLicenseToCount = License.TotalLicenses;
                Dictionary<string, User> LicensedUserDict = ConnectSPLicense.GetAllUsers();
                // TotalCountValue follows the dictionary's size as users are removed and added,
                // and is compared with the license total before each addition.
                int TotalCountValue = LicensedUserDict.Count;
                try
                {
                    string loginName;
                    // Removals run before additions so seats freed in the same submit can be
                    // reused. With 10 licenses and 10 users, removing 2 and adding 3 lets the
                    // first two additions bring the count back to 10; the third hits the limit and
                    // the status becomes OVERLIMIT.
                    foreach (string userToken in removeUsers)
                    {
                        loginName = userToken;
                        // Dictionary keys are lower-case logins, so each token is lower-cased
                        // before lookup; a login that is not present is ignored and leaves the
                        // count unchanged.
                        if (LicensedUserDict.ContainsKey(loginName.ToLower()))
                        {
                            LicensedUserDict.Remove(loginName.ToLower());
                            TotalCountValue--;
                        }
                    }

                    foreach (string userToken in addUsers)
                    {
                        loginName = userToken;
                        // The limit is checked before each addition, so users listed before it was
                        // reached stay in the dictionary and are still written below, while the
                        // rest are skipped.
                        if (TotalCountValue >= MaxLicenseToCount) // going over the limit of licenses, abort the operation
                        {
                            LUS = LicenseUpdateStatus.OVERLIMIT;
                            break;
                        }

                        // A login already present is neither added again nor counted, so duplicate
                        // entries do not use up seats.
                        if (!LicensedUserDict.ContainsKey(loginName.ToLower()))
                        {
                            User usr = new User();
                            usr.ID = loginName.ToLower();
                            usr.Sites = new Dictionary<string, Site>();
                            // Each new user starts with an empty site dictionary and IsLocked set
                            // to true.
                            usr.IsLocked = true;
                            LicensedUserDict.Add(loginName.ToLower(), usr);
                            TotalCountValue++;
                        }
                    }
                    try
                    {
                        // Central Administration is written first, then each content web
                        // application. A failure on one content web application sets FAILED and,
                        // unless Common.THROW_ERR is set, the loop goes on with the others.
                        ConnectSPLicense.SetLicensedUsers(SPAdministrationWebApplication.Local, LicensedUserDict);
                        SPWebApplicationCollection webAppCollection = SPWebService.ContentService.WebApplications;
                        foreach (SPWebApplication webApp in webAppCollection)
                        {
                            try
                            {
                                ConnectSPLicense.SetLicensedUsers(webApp, LicensedUserDict);
                            }
                            catch
                            {
                                LUS = LicenseUpdateStatus.FAILED;
                                if (Common.THROW_ERR) throw;
                            }
                        }
                        webAppCollection = null;
                        // SUCCESS is set only when neither the limit check nor any write changed
                        // the status.
                        if (LUS == LicenseUpdateStatus.NONE) LUS = LicenseUpdateStatus.SUCCESS;
                    }
                    catch (Exception)
                    {
                        // A failure in the Central Administration write or in listing the web
                        // applications marks the whole update FAILED and is rethrown only when
                        // Common.THROW_ERR is set.
                        LUS = LicenseUpdateStatus.FAILED;
                        if (Common.THROW_ERR) throw;
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
            return LUS;
        }

        /// <summary>
        /// Server-side validation of the license key: the trimmed value is checked with
        /// ConnectSPLicense.IsLicenseKeyValid. An exception counts as invalid, is logged as event
        /// 50006 and traced with its message and stack, and is rethrown only when Common.THROW_ERR
        /// is set.
        /// </summary>
        protected void ValidateLicenseKey(object source, ServerValidateEventArgs args)
        {
            try
            {
                args.IsValid = ConnectSPLicense.IsLicenseKeyValid(args.Value.Trim());

            }
            catch (Exception ex)
            {
                EventProvider.WriteInformation("New license key entered is invalid. Please check MindManager Server admin page.", 50006);
                args.IsValid = false;
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Medium, EventSeverity.Error), TraceSeverity.Medium,
                    "There was an error during license key validation: " + ex.Message, ex.StackTrace);
                if (Common.THROW_ERR)
                {
                    throw;
                }
            }    
        }

        /// <summary>
        /// Appends each resolved picker entity to NewUsersHidden as claims, each ending with ';'. A
        /// user adds one claim, and a security group is expanded into its member logins, with up to
        /// 10000 principals per group. Nothing is saved to the license in this handler.
        /// </summary>
        protected void AddNewUserButton_Click(object o, EventArgs e)
        {
            if (this.Picker.ResolvedEntities.Count > 0)
            { 
                string entityType;
                foreach (PickerEntity entity in this.Picker.ResolvedEntities)
                {
                    // An entity is skipped when its key followed by ';' already occurs in the
                    // hidden field.
                    if (!NewUsersHidden.Value.Contains((entity.Key + ";")))
                    {
                        // The PrincipalType entity data decides the branch; entities that are
                        // neither a user nor a security group are ignored.
                        entityType = entity.EntityData["PrincipalType"].ToString();
                        //Check the principal type
                        if (entityType.Equals(SPPrincipalType.User.ToString()))
                        {
                            NewUsersHidden.Value += SharePointOperations.GetClaimForAdUserId(entity.Key) + ";";
                            ui_NewUserCountHidden.Value = "1";
                        }
                        else if (entityType.Equals(SPPrincipalType.SecurityGroup.ToString()))
                        {
                            List<string> users = new List<string>();
                            try
                            {   
                                // Group names are lower-cased to match the form ResolveGroup
                                // records in resolvedGroups.
                                ResolveGroup(SPContext.Current.Web, entity.Key.ToLower(), 10000, users);
                                foreach (string s in users)
                                {
                                    if (!NewUsersHidden.Value.Contains((s + ";")))
                                    {
                                        NewUsersHidden.Value += SharePointOperations.GetClaimForAdUserId(s) + ";";
                                    }
                                }
                                // Records how many member logins this group yielded, including
                                // those already present in the hidden field.
                                ui_NewUserCountHidden.Value = users.Count.ToString();
                            }
                            finally
                            {
                                // Runs whether or not ResolveGroup throws.
                                users.Clear();
                                users = null;                    
                            }
                        }
                    }                    
                }
            }
        }
            
        /// <summary>
        /// A new page instance serves each request, so this list spans one click. A group already
        /// expanded, whether met again through nesting, a cycle or a second picker entry, is
        /// skipped.
        /// </summary>
        private List<string> resolvedGroups = new List<string>(); // groups nested in each other are resolved once

        /// <summary>
        /// Recursively collects the login names of the members of a security group.
        /// </summary>
        /// <param name="w">SPWeb</param>
        /// <param name="name">Group login name</param>
        /// <param name="maxCount">Maximum number of principals to return per group</param>
        /// <param name="users">List of Users</param>
        /// <returns></returns>
        private bool ResolveGroup(SPWeb w, string name, int maxCount, List<string> users)
        {
            // partial comes from GetPrincipalsInGroup's out flag, which is set when the group
            // reached maxCount. A group skipped as already resolved returns false.
            bool partial = false;
            if (resolvedGroups.Contains(name)) return partial;
            resolvedGroups.Add(name);
            SPPrincipalInfo[] principals = SPUtility.GetPrincipalsInGroup(w, name, maxCount, out partial);
            foreach (SPPrincipalInfo principal in principals)
            {
                if (principal.PrincipalType == SPPrincipalType.SecurityGroup)
                {
                    // Nested groups recurse with a lower-cased login, matching how names are
                    // recorded in resolvedGroups.
                    ResolveGroup(w,principal.LoginName.ToLower(), maxCount, users);
                }
                else
                {
                    // Member logins are de-duplicated as returned, with their case kept.
                    if (!users.Contains(principal.LoginName)) users.Add(principal.LoginName);
                }
            }
            return partial;
        }

        /// <summary>
        /// Cell 1 holds the date column. Dates equal to DateTime.MinValue are shown blank. When a
        /// cell's text does not parse as a date, the exception is ignored unless Common.THROW_ERR
        /// is set.
        /// </summary>
        protected void ui_LicensedUserView_OnRowDataBound(object sender, GridViewRowEventArgs e)
        {
            try
            {
                if (DateTime.Parse(e.Row.Cells[1].Text).Equals(DateTime.MinValue))
                {
                    e.Row.Cells[1].Text = "";
                }
            }
            catch (Exception)
            {
                if (Common.THROW_ERR) throw;
            }
        }

        /// <summary>
        /// Reloads the users and binds with LockDirection false. On the first sort e.SortDirection
        /// is stored; after that BindUserView flips the stored direction on each click.
        /// </summary>
        protected void ui_LicensedUserView_Sorting(object sender, GridViewSortEventArgs e)
        {
            Dictionary<string, DateTime> ExistingUserDict = ConnectSPLicense.GetAllLicensedUsers();
            BindUserView(ExistingUserDict, e.SortDirection, e.SortExpression,false,this.ui_LicensedUserView.PageIndex);
        }

        /// <summary>
        /// Paging keeps the stored direction and expression with the direction locked. Appending ""
        /// turns a missing expression into an empty string, which BindUserView replaces with "Key".
        /// </summary>
        protected void ui_LicensedUserView_PageIndexChanging(object sender, System.Web.UI.WebControls.GridViewPageEventArgs e)
        {
            Dictionary<string, DateTime> ExistingUserDict = ConnectSPLicense.GetAllLicensedUsers();
            SortDirection CurrentDirection = SortDirection.Ascending;
            if (ViewState["SortDirection"] != null) CurrentDirection = (SortDirection)ViewState["SortDirection"];
            BindUserView(ExistingUserDict, CurrentDirection, ViewState["SortExpression"] + "", true, e.NewPageIndex);
        }

        /// <summary>
        /// Sorts the login-to-date dictionary and binds it to the grid at the given page. With a
        /// stored direction, LockDirection false flips it: stored Ascending becomes Descending,
        /// which is saved back to view state. With LockDirection true the given direction is stored
        /// as it is. The first call simply stores what it is given.
        /// </summary>
        private void BindUserView(Dictionary<string, DateTime> LicensedUserDict, SortDirection CurrentDirection, string SortExpression, bool LockDirection, int PageIndex)
        {
            try
            {
                SortDirection LastDirection = CurrentDirection;
                if (ViewState["SortDirection"] == null)
                {

                    ViewState.Add("SortDirection", CurrentDirection);
                }
                else
                {
                    LastDirection = (SortDirection)ViewState["SortDirection"];
                    if (!LockDirection)
                    {
                        CurrentDirection = (LastDirection.Equals(SortDirection.Descending)) ? SortDirection.Ascending : SortDirection.Descending;
                    }

                    ViewState["SortDirection"] = CurrentDirection;
                }

                // An empty expression falls back to sorting by login.
                if (string.IsNullOrEmpty(SortExpression)) SortExpression = "Key";
                if (ViewState["SortExpression"] == null)
                {
                    ViewState.Add("SortExpression", SortExpression);
                }
                else
                {

                    ViewState["SortExpression"] = SortExpression;
                }
                // Selects the header cell for the sort icon: 0 for "Key", 1 for "Value". Any other
                // expression leaves the data unsorted and puts the icon on column 0.
                int ColumnIndex = 0;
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
                    ColumnIndex = 1;
                    if (CurrentDirection.Equals(SortDirection.Ascending))
                    {
                        // Rows with the same date are ordered by login ascending in both
                        // directions.
                        LicensedUserDict = LicensedUserDict.OrderBy(entry => entry.Value).ThenBy(entry => entry.Key).ToDictionary(pair => pair.Key, pair => pair.Value);
                    }
                    else
                    {
                        LicensedUserDict = LicensedUserDict.OrderByDescending(entry => entry.Value).ThenBy(entry => entry.Key).ToDictionary(pair => pair.Key, pair => pair.Value);
                    }
                }

                // The page index is applied before DataBind so the grid renders the requested
                // page.
                this.ui_LicensedUserView.PageIndex = PageIndex;
                this.ui_LicensedUserView.PagerTemplate = null;
                this.ui_LicensedUserView.DataSource = LicensedUserDict;
                this.ui_LicensedUserView.DataBind();
                // Called after DataBind because the icon is added to the header row that binding
                // creates.
                AddSortIcon(ColumnIndex, CurrentDirection);
                
                this.ui_ExistingUserLogins.Value =string.Join(";",LicensedUserDict.Keys.ToArray());

            }
            catch (Exception)
            {
                if (Common.THROW_ERR) throw;
            }
            finally
            {
                // When neither sort branch ran, this is the caller's own dictionary, and it is
                // emptied here; callers do not use it after binding.
                LicensedUserDict.Clear();
                LicensedUserDict = null;
            }

        }


        /// <summary>
        /// Ascending shows sort_down.gif and anything else shows sort_up.gif, both from the current
        /// context's layouts folder. The image is appended to header cell colIndex, so the header
        /// row must already exist.
        /// </summary>
        private void AddSortIcon(int colIndex, SortDirection SortDir)
        {
            string sortlink = Microsoft.SharePoint.Utilities.SPUtility.ContextLayoutsFolder + "/elnerex/images/sort_up.gif";
            //Set the correct image link
            if (SortDir.Equals(SortDirection.Ascending))
            {
                sortlink = Microsoft.SharePoint.Utilities.SPUtility.ContextLayoutsFolder + "/elnerex/images/sort_down.gif";
            }

            //Create the image and set its properties
            System.Web.UI.WebControls.Image image = new System.Web.UI.WebControls.Image();
            image.ImageUrl = sortlink;
            image.ImageAlign = ImageAlign.AbsMiddle;

            //Add the image to the appropriate header cell
            this.ui_LicensedUserView.HeaderRow.Cells[colIndex].Controls.Add(image);
        }
    }
}
