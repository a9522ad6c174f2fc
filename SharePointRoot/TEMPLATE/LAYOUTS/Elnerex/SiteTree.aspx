<%@ Page Language="C#" Inherits="Elnerex.SharePoint.ConnectSP.SiteTree, Elnerex.SharePoint.ConnectSP.2010" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head runat="server"></head>
<body>
<form id="SiteTreeForm" runat="server">
    <script type="text/javascript">
        var mjPageID = '<%= PageID %>', mjCurrentWebUrl = '<%= CurrentWebUrl %>';
        var mjErrorMessage = '<%= ErrorMessage %>', mjInvalidPercentMsg = '<%= InvalidPercentMsg %>';
    </script>
    <asp:Label ID="NewSiteLabel" runat="server" />
    <asp:TextBox ID="urlInput" runat="server" />
    <input id="slctSrchSiteTxt" runat="server" type="hidden" />
    <div id="SiteTreePanel" runat="server">
        <asp:Label ID="SiteTreeLabel" runat="server" />
        <div id="tree" runat="server">
            <SharePoint:SPHierarchyDataSourceControl ID="TreeViewDataSource1" runat="server" />
            <SharePoint:SPTreeView ID="TreeView1" runat="server" DataSourceID="TreeViewDataSource1"
                OnSelectedNodeChanged="TreeView1_SelectedNodeChanged" />
        </div>
        <asp:Label ID="ListContentHeader" runat="server" />
        <div id="select" runat="server"></div>
    </div>
    <div id="ErrorPanel" runat="server" visible="false">
        <asp:Label ID="ErrorLabel" runat="server" />
    </div>
    <input id="selectLinkButton" runat="server" type="button" />
    <input id="CancelButton" runat="server" type="button" onclick="history.back();" />
</form>
</body>
</html>
