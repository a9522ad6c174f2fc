<%@ WebHandler Language="C#" Class="Elnerex.SharePoint.ConnectSP.GetTasks, Elnerex.SharePoint.ConnectSP.2010" %>
