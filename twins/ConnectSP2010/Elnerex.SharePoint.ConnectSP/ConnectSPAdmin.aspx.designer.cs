namespace Elnerex.SharePoint.ConnectSP
{
    public partial class ConnectSPAdmin
    {
        protected global::Microsoft.SharePoint.WebControls.InputFormTextBox ui_License;
        protected global::Microsoft.SharePoint.WebControls.InputFormTextBox ui_ContactEmailAddress;
        protected global::System.Web.UI.WebControls.Button btnSubmitTop;
        protected global::System.Web.UI.WebControls.Button btnCancelTop;
        protected global::System.Web.UI.WebControls.Button btnApplyTop;
        protected global::System.Web.UI.WebControls.Label ui_Licenses;
        protected global::System.Web.UI.WebControls.Label ui_LicensesAvailable;
        protected global::System.Web.UI.WebControls.Label ui_CompanyName;
        protected global::System.Web.UI.WebControls.Label ui_LicensedUserList;
        protected global::System.Web.UI.WebControls.Label ui_DateExpires;
        protected global::System.Web.UI.WebControls.Label ui_DateInstalled;
        protected global::System.Web.UI.WebControls.Literal AdminPage_Title;
        protected global::System.Web.UI.WebControls.Literal AdminPage_TitleInTitleArea;
        protected global::System.Web.UI.WebControls.Literal AdminPage_Description;
        protected global::Microsoft.SharePoint.WebControls.InputFormSection Admin_ContactEmailTitle;
        protected global::Microsoft.SharePoint.WebControls.InputFormControl Admin_ContactEmailLabel;
        protected global::Microsoft.SharePoint.WebControls.InputFormRequiredFieldValidator ui_emailAddressRequired;
        protected global::Microsoft.SharePoint.WebControls.InputFormSection Admin_LicenseKeyTitle;
        protected global::Microsoft.SharePoint.WebControls.InputFormControl Admin_LicenseKeyLabel;
        protected global::Microsoft.SharePoint.WebControls.InputFormRequiredFieldValidator ReqValtxtConfigurationSiteURL;
        protected global::Microsoft.SharePoint.WebControls.InputFormCustomValidator ui_licenseKeyValidator;
        protected global::Microsoft.SharePoint.WebControls.InputFormSection Admin_CurrentLicenseSectionTitle;
        protected global::Microsoft.SharePoint.WebControls.InputFormSection ui_LicensedUserListSection;
    }
}
