<%@ Page Language="C#" Inherits="Elnerex.SharePoint.ConnectSP.SearchTasks, Elnerex.SharePoint.ConnectSP.2010" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head runat="server"></head>
<body>
<form id="SearchTasksForm" runat="server">
    <SharePoint:DelegateControl ID="ClientScripts" runat="server" ControlId="ConnectSPClientScripts" />
    <script type="text/javascript">
        var mjLayouts = '<%= ELNEREX_LAYOUTS_PATH %>', mjVtiBin = '<%= ELNEREX_VTIBIN_PATH %>';
        var mjInvalidPercentMsg = '<%= InvalidPercentMsg %>';
    </script>
    <div id="filter" runat="server"></div>
    <div id="select" runat="server"></div>
</form>
</body>
</html>
