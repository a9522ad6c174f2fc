<%@ Page Language="C#" Inherits="Elnerex.SharePoint.ConnectSP.SearchTasks, Elnerex.SharePoint.ConnectSP.2010" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head runat="server"></head>
<body>
<form id="aspnetForm" runat="server">
    <SharePoint:DelegateControl ID="ClientScripts" runat="server" ControlId="AdditionalPageHead" AllowMultipleControls="true" />
    <script type="text/javascript">
        var InvalidPercentMsg = '<%= InvalidPercentMsg %>';
        var TasksServiceUrl = '<%= SPContext.Current.Web.Url + "/" + ELNEREX_VTIBIN_PATH + "Tasks.svc" %>';
    </script>
    <div id="select" runat="server"></div>
    <div id="filter" runat="server"></div>
    <div id="results"></div>
</form>
</body>
</html>
