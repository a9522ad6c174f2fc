<%@ Page Language="C#" Inherits="Elnerex.SharePoint.ConnectSP.SendTasks, Elnerex.SharePoint.ConnectSP.2010" %>
<!DOCTYPE html>
<html>
<head runat="server"></head>
<body>
<form id="aspnetForm" runat="server">
    <asp:ScriptManager ID="ScriptManager" runat="server" />
    <script type="text/javascript">
        var TasksServiceUrl = '<%= TasksServiceUrl %>';
        var NoPreviousUrlTxt = '<%= NoPreviousUrlTxt %>', CrossDomainSiteUrl = '<%= CrossDomainSiteUrl %>';
        var MoreInfoTopic = '<%= MoreInfoTopic %>', MoreInfoReason = '<%= MoreInfoReason %>', MoreInfoText = '<%= MoreInfoText %>';
        var FieldsMissingHeader = '<%= FieldsMissingHeader %>', FixResendHeader = '<%= FixResendHeader %>', WaitHoverMessage = '<%= WaitHoverMessage %>';
        var ReloadListToolTip = '<%= ReloadListToolTip %>', SelectedTopicOnlyText = '<%= SelectedTopicOnlyText %>', SelectedTopicWithChildText = '<%= SelectedTopicWithChildText %>';
    </script>
    <asp:HiddenField ID="JsonTxtHidden" runat="server" />
    <h2><asp:Label ID="PageHeaderLabel" runat="server" /></h2>
    <asp:Panel ID="MainPanel" runat="server">
        <p><asp:Label ID="TopicLabel" runat="server" /></p>
        <asp:RadioButtonList ID="SelectedTopicRadio" runat="server">
            <asp:ListItem Value="0" Selected="True" />
            <asp:ListItem Value="1" />
        </asp:RadioButtonList>
        <p><asp:Label ID="SelectSiteHeader" runat="server" /> <asp:TextBox ID="SPSiteText" runat="server" /></p>
        <asp:Label ID="InvalidSiteLabel" runat="server" style="display:none" />
        <asp:Label ID="InvalidPreviousSiteLabel" runat="server" style="display:none" />
        <p><asp:Label ID="SelectListHeader" runat="server" /> <select id="SPListDropdown" runat="server" disabled="disabled"></select></p>
        <asp:Label ID="NoListLabel" runat="server" style="display:none" />
        <asp:UpdateProgress ID="LoadListsProgress" runat="server"><ProgressTemplate>...</ProgressTemplate></asp:UpdateProgress>
        <p><button id="SendButton" runat="server" type="button"></button> <button id="CancelButton" runat="server" type="button" onclick="window.close();"></button></p>
    </asp:Panel>
    <asp:Panel ID="ResultPanel" runat="server" style="display:none">
        <asp:Image ID="ResultTypeImage" runat="server" /> <asp:Label ID="ResultLabel" runat="server" />
        <asp:Panel ID="SuccessPanel" runat="server"><asp:Label ID="SuccessMessageLabel1" runat="server" /> <asp:Label ID="SuccessMessageLabel2" runat="server" /></asp:Panel>
        <asp:Panel ID="FailurePanel" runat="server">
            <asp:Label ID="FailureMessageLabel1" runat="server" /> <asp:Label ID="FieldsMissingLabel" runat="server" /> <asp:Label ID="FailureMessageLabel2" runat="server" />
        </asp:Panel>
        <asp:Panel ID="MoreInfoPanel" runat="server"><asp:Label ID="MoreInfoHeaderLabel" runat="server" /><div id="ErrorDetails" runat="server"></div><asp:Label ID="MoreInfoFooterLabel" runat="server" /></asp:Panel>
        <input id="CloseButton" runat="server" type="button" onclick="window.close();" />
    </asp:Panel>
    <div id="clientError" style="display:none">
        <asp:Label ID="ClientErrorLabel1" runat="server" /> <asp:Label ID="ClientErrorLabel2" runat="server" />
        <input id="ClientErrorCloseButton" runat="server" type="button" onclick="window.close();" />
    </div>
    <div id="noAccess" style="display:none">
        <asp:Label ID="NoAccessLabel" runat="server" /> <input id="NoAccessCloseButton" runat="server" type="button" onclick="window.close();" />
    </div>
    <div id="wait" style="display:none"><asp:Label ID="WaitMessageLabel" runat="server" /></div>
</form>
</body>
</html>
