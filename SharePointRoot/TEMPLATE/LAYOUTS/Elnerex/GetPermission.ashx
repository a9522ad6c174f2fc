<%@ WebHandler Language="C#" Class="Elnerex.SharePoint.ConnectSP.GetPermission, Elnerex.SharePoint.ConnectSP.2010" %>
