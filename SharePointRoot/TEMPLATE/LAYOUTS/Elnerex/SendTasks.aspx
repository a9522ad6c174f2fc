<%@ Page Language="C#" Inherits="Elnerex.SharePoint.ConnectSP.SendTasks, Elnerex.SharePoint.ConnectSP.2010" %>
<!DOCTYPE html>
<html>
<head runat="server"></head>
<body>
<form id="SendTasksForm" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" />
    <script type="text/javascript">
        var mjTasksServiceUrl = '<%= TasksServiceUrl %>';
        var mjLayouts = '<%= ELNEREX_LAYOUTS_PATH %>', mjVtiBin = '<%= ELNEREX_VTIBIN_PATH %>';
        var mjNoPreviousUrlTxt = '<%= NoPreviousUrlTxt %>', mjCrossDomainSiteUrl = '<%= CrossDomainSiteUrl %>';
        var mjMoreInfoTopic = '<%= MoreInfoTopic %>', mjMoreInfoReason = '<%= MoreInfoReason %>', mjMoreInfoText = '<%= MoreInfoText %>';
        var mjFieldsMissingHeader = '<%= FieldsMissingHeader %>', mjFixResendHeader = '<%= FixResendHeader %>';
        var mjReloadListToolTip = '<%= ReloadListToolTip %>';
        var mjSelectedTopicOnlyText = '<%= SelectedTopicOnlyText %>', mjSelectedTopicWithChildText = '<%= SelectedTopicWithChildText %>';
    </script>
    <asp:Panel ID="MainPanel" runat="server">
        <h2><asp:Label ID="PageHeaderLabel" runat="server" /></h2>
        <asp:Label ID="TopicLabel" runat="server" />
        <asp:RadioButtonList ID="SelectedTopicRadio" runat="server">
            <asp:ListItem Value="selected" Selected="True" />
            <asp:ListItem Value="children" />
        </asp:RadioButtonList>
        <asp:Label ID="SelectSiteHeader" runat="server" />
        <asp:TextBox ID="SPSiteText" runat="server" />
        <asp:Label ID="InvalidSiteLabel" runat="server" style="display:none" />
        <asp:Label ID="InvalidPreviousSiteLabel" runat="server" style="display:none" />
        <asp:Label ID="SelectListHeader" runat="server" />
        <select id="SPListDropdown" runat="server" disabled="disabled"></select>
        <asp:UpdateProgress ID="LoadListsProgress" runat="server">
            <ProgressTemplate><span class="mj-wait"></span></ProgressTemplate>
        </asp:UpdateProgress>
        <div id="WaitMessage" style="display:none" title="<%= WaitHoverMessage %>"><asp:Label ID="WaitMessageLabel" runat="server" /></div>
        <asp:Label ID="NoListLabel" runat="server" style="display:none" />
        <asp:HiddenField ID="JsonTxtHidden" runat="server" />
        <button id="SendButton" runat="server" type="button"></button>
        <button id="CancelButton" runat="server" type="button" onclick="window.close();"></button>
    </asp:Panel>
    <asp:Panel ID="ResultPanel" runat="server" style="display:none">
        <asp:Image ID="ResultTypeImage" runat="server" />
        <asp:Label ID="ResultLabel" runat="server" />
        <asp:Panel ID="SuccessPanel" runat="server">
            <asp:Label ID="SuccessMessageLabel1" runat="server" />
            <asp:Label ID="SuccessMessageLabel2" runat="server" />
        </asp:Panel>
        <asp:Panel ID="FailurePanel" runat="server">
            <asp:Label ID="FailureMessageLabel1" runat="server" />
            <asp:Label ID="FieldsMissingLabel" runat="server" />
            <asp:Label ID="FailureMessageLabel2" runat="server" />
            <asp:Panel ID="MoreInfoPanel" runat="server">
                <asp:Label ID="MoreInfoHeaderLabel" runat="server" />
                <div id="ErrorDetails" runat="server"></div>
                <asp:Label ID="MoreInfoFooterLabel" runat="server" />
            </asp:Panel>
        </asp:Panel>
        <input id="CloseButton" runat="server" type="button" onclick="window.close();" />
    </asp:Panel>
    <div id="ClientErrorPanel" style="display:none">
        <asp:Label ID="ClientErrorLabel1" runat="server" />
        <asp:Label ID="ClientErrorLabel2" runat="server" />
        <input id="ClientErrorCloseButton" runat="server" type="button" onclick="window.close();" />
    </div>
    <div id="NoAccessPanel" style="display:none">
        <asp:Label ID="NoAccessLabel" runat="server" />
        <input id="NoAccessCloseButton" runat="server" type="button" onclick="window.close();" />
    </div>
</form>
</body>
</html>
