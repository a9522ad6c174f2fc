<%@ Page Language="C#" Inherits="Elnerex.SharePoint.ConnectSP.MapShareForm, Elnerex.SharePoint.ConnectSP.2010" %>
<form id="form1" runat="server" enctype="multipart/form-data"><input id="ui_File" type="file" runat="server" /></form>
