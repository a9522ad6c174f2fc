<%@ Page Language="C#" Inherits="Elnerex.SharePoint.ConnectSP.SiteTree, Elnerex.SharePoint.ConnectSP.2010" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head runat="server"></head>
<body>
<form id="aspnetForm" runat="server">
    <script type="text/javascript">
        var PageID = '<%= PageID %>', CurrentWebUrl = '<%= CurrentWebUrl %>', ErrorMessage = '<%= ErrorMessage %>', InvalidPercentMsg = '<%= InvalidPercentMsg %>';
    </script>
    <h2><asp:Label ID="NewSiteLabel" runat="server" /></h2>
    <asp:TextBox ID="urlInput" runat="server" Width="400" />
    <input id="slctSrchSiteTxt" runat="server" type="hidden" />
    <div id="select" runat="server"></div>
    <div id="SiteTreePanel" runat="server">
        <h3><asp:Label ID="SiteTreeLabel" runat="server" /></h3>
        <div id="tree" runat="server">
            <SharePoint:SPHierarchyDataSourceControl ID="TreeViewDataSource1" runat="server" />
            <SharePoint:SPTreeView ID="TreeView1" runat="server" DataSourceID="TreeViewDataSource1" ExpandDepth="2" OnSelectedNodeChanged="TreeView1_SelectedNodeChanged" />
        </div>
        <h3><asp:Label ID="ListContentHeader" runat="server" /></h3>
    </div>
    <div id="ErrorPanel" runat="server" visible="false"><asp:Label ID="ErrorLabel" runat="server" /></div>
    <p><input id="selectLinkButton" runat="server" type="button" /> <input id="CancelButton" runat="server" type="button" onclick="history.back();" /></p>
</form>
</body>
</html>
