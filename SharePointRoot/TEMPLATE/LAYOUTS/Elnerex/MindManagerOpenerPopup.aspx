<%@ Page Language="C#" Inherits="Elnerex.SharePoint.ConnectSP.MindManagerOpenerPopup, Elnerex.SharePoint.ConnectSP.2010" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>MindManager</title></head>
<body>
<form id="form1" runat="server">
<div id="openerMessage"></div>
</form>
</body>
</html>
