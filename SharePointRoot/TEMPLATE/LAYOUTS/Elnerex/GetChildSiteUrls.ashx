<%@ WebHandler Language="C#" Class="Elnerex.SharePoint.ConnectSP.GetChildSiteUrls, Elnerex.SharePoint.ConnectSP.2010" %>
