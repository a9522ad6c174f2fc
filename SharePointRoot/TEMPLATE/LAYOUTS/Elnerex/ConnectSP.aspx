<%@ Page Language="C#" %>
<%@ Register TagPrefix="Elnerex" Namespace="Elnerex.SharePoint.ConnectSP" Assembly="Elnerex.SharePoint.ConnectSP.2010" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>MindManager map</title></head>
<body>
<form id="form1" runat="server">
<Elnerex:ConnectSPWebPart ID="ConnectSPWebPart" runat="server" />
</form>
</body>
</html>
