<%@ Page Language="C#" Inherits="Elnerex.SharePoint.ConnectSP.ConnectSPAdmin, Elnerex.SharePoint.ConnectSP.2010" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head>
    <title><asp:Literal ID="AdminPage_Title" runat="server" /></title>
    <script type="text/javascript">
        var splA = {
            selectAllUsers: function () {
                var boxes = document.getElementsByName('removeUser');
                for (var i = 0; i < boxes.length; i++) boxes[i].checked = !boxes[i].checked;
            },
            prepareSubmit: function () {
                var boxes = document.getElementsByName('removeUser'), removed = [];
                for (var i = 0; i < boxes.length; i++) if (boxes[i].checked) removed.push(boxes[i].value);
                document.getElementById('removeUsers').value = removed.join(';');
                var added = document.getElementById('<%= NewUsersHidden.ClientID %>').value;
                if (added && !confirm('<%= SubmitHeader %>')) return false;
                document.getElementById('addUsers').value = added;
                return true;
            }
        };
    </script>
</head>
<body>
<form id="aspnetForm" runat="server">
    <h1><asp:Literal ID="AdminPage_TitleInTitleArea" runat="server" /></h1>
    <p><asp:Literal ID="AdminPage_Description" runat="server" /></p>
    <input type="hidden" id="removeUsers" name="removeUsers" value="" />
    <input type="hidden" id="addUsers" name="addUsers" value="" />

    <SharePoint:InputFormSection ID="Admin_CurrentLicenseSectionTitle" runat="server">
        <asp:Label ID="ui_CompanyName" runat="server" /><br />
        <asp:Label ID="ui_Licenses" runat="server" /><br />
        <asp:Label ID="ui_LicensesAvailable" runat="server" /><br />
        <asp:Label ID="ui_DateInstalled" runat="server" /><br />
        <asp:Label ID="ui_DateExpires" runat="server" />
    </SharePoint:InputFormSection>

    <SharePoint:InputFormSection ID="Admin_LicenseKeyTitle" runat="server">
        <SharePoint:InputFormControl ID="Admin_LicenseKeyLabel" runat="server">
            <SharePoint:InputFormTextBox ID="ui_License" runat="server" Columns="60" />
            <SharePoint:InputFormRequiredFieldValidator ID="ReqValtxtConfigurationSiteURL" runat="server" ControlToValidate="ui_License" Display="Dynamic" EnableClientScript="false" />
            <SharePoint:InputFormCustomValidator ID="ui_licenseKeyValidator" runat="server" ControlToValidate="ui_License" OnServerValidate="ValidateLicenseKey" Display="Dynamic" EnableClientScript="false" />
        </SharePoint:InputFormControl>
    </SharePoint:InputFormSection>

    <SharePoint:InputFormSection ID="Admin_ContactEmailTitle" runat="server">
        <SharePoint:InputFormControl ID="Admin_ContactEmailLabel" runat="server">
            <SharePoint:InputFormTextBox ID="ui_ContactEmailAddress" runat="server" Columns="60" />
            <SharePoint:InputFormRequiredFieldValidator ID="ui_emailAddressRequired" runat="server" ControlToValidate="ui_ContactEmailAddress" Display="Dynamic" EnableClientScript="false" />
        </SharePoint:InputFormControl>
    </SharePoint:InputFormSection>

    <SharePoint:InputFormSection ID="Admin_DisplayMessagesSection" runat="server">
        <SharePoint:InputFormControl ID="Admin_DisplayMessagesControl" runat="server">
            <SharePoint:InputFormCheckBox ID="ShowLicenseExpiryCheckBox" runat="server" /><br />
            <SharePoint:InputFormCheckBox ID="ShowOverLimitWarningsCheckBox" runat="server" />
        </SharePoint:InputFormControl>
    </SharePoint:InputFormSection>

    <SharePoint:InputFormSection ID="Admin_CompatibilitySection" runat="server">
        <SharePoint:InputFormControl ID="Admin_CompatibilityControl" runat="server">
            <SharePoint:InputFormCheckBox ID="CompatibilityModeCheckBox" runat="server" />
        </SharePoint:InputFormControl>
    </SharePoint:InputFormSection>

    <SharePoint:InputFormSection ID="ui_LicensedUserListSection" runat="server" Collapsed="true">
        <asp:Label ID="ui_LicensedUserList" runat="server" Visible="false" />
        <SharePoint:SPGridView ID="ui_LicensedUserView" runat="server" AutoGenerateColumns="false" AllowSorting="true" AllowPaging="true" PageSize="10"
            OnRowDataBound="ui_LicensedUserView_OnRowDataBound" OnSorting="ui_LicensedUserView_Sorting" OnPageIndexChanging="ui_LicensedUserView_PageIndexChanging">
            <PagerSettings Mode="NumericFirstLast" />
            <Columns>
                <asp:BoundField DataField="Key" SortExpression="Key" HeaderText="User" />
                <asp:BoundField DataField="Value" SortExpression="Value" HeaderText="Last accessed" />
                <asp:TemplateField>
                    <HeaderTemplate><%# RemoveRowHeader %></HeaderTemplate>
                    <ItemTemplate><input type="checkbox" name="removeUser" value="<%# Eval("Key") %>" /></ItemTemplate>
                </asp:TemplateField>
            </Columns>
        </SharePoint:SPGridView>
        <asp:Label ID="AddNewUserLabel" runat="server" />
        <SharePoint:PeopleEditor ID="Picker" runat="server" SelectionSet="User,SecGroup" Rows="1" />
        <asp:Button ID="AddNewUserButton" runat="server" OnClick="AddNewUserButton_Click" CausesValidation="false" />
    </SharePoint:InputFormSection>

    <input type="hidden" id="NewUsersHidden" runat="server" />
    <input type="hidden" id="NoUserFoundText" runat="server" />
    <input type="hidden" id="NewUserConfirmation" runat="server" />
    <input type="hidden" id="ConfirmMsgContinue" runat="server" />
    <input type="hidden" id="ui_AvailableLicensesHidden" runat="server" />
    <input type="hidden" id="ui_NewUserCountHidden" runat="server" />
    <input type="hidden" id="ui_Admin_NewUsersOverlimitMessage" runat="server" />
    <input type="hidden" id="ui_Admin_ConfirmUserText" runat="server" />
    <input type="hidden" id="ui_ExistingUserLogins" runat="server" />

    <asp:Label ID="UpdateMessageLabel" runat="server" />
    <p>
        <asp:Button ID="btnSubmitTop" runat="server" Text="OK" OnClientClick="return splA.prepareSubmit();" />
        <asp:Button ID="btnApplyTop" runat="server" Text="Apply" Visible="false" />
        <asp:Button ID="btnCancelTop" runat="server" Text="Cancel" CausesValidation="false" />
    </p>
</form>
</body>
</html>
