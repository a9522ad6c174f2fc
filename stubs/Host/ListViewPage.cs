// Stand-in for SharePoint (not the real product): a list's view page (<list root>/Forms/AllItems.aspx for a library,
// <list root>/AllItems.aspx for a list), as a plain page listing the list's items under a "New" menu. The menu holds the
// controls that CustomAction elements (Location "Microsoft.SharePoint.StandardMenu", GroupId "NewMenu", registered for
// the list's template) of the features active at the web, site, web application and farm name by ControlClass and
// ControlAssembly, as SharePoint's FeatureMenuTemplate adds them. SPContext.Current.List is the list of the page.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ConnectSP.Host
{
    public class ListViewPage : Page
    {
        public override void ProcessRequest(HttpContext httpContext)
        {
            SPContext context = SPContext.Current;
            if (context == null || context.List == null || !string.Equals(httpContext.Request.Path, context.List.DefaultViewUrl, StringComparison.OrdinalIgnoreCase))
                httpContext.Response.StatusCode = 404; // the view page of no list
            else
                base.ProcessRequest(httpContext);
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            SPContext context = SPContext.Current;
            SPList list = context.List;
            Controls.Add(new LiteralControl("<html><head><title>" + HttpUtility.HtmlEncode(list.Title) + "</title></head><body>"
                + "<h1>" + HttpUtility.HtmlEncode(list.Title) + "</h1><div class=\"ms-menutoolbar\"><span>New</span><div id=\"NewMenu\">"));
            foreach (Control control in NewMenuControls(context, list)) Controls.Add(control);
            string webUrl = context.Web.ServerRelativeUrl.TrimEnd('/') + "/";
            Controls.Add(new LiteralControl("</div></div><ul>" + string.Concat(list.Items.Cast<SPListItem>().Select(item =>
                "<li><a href=\"" + HttpUtility.HtmlAttributeEncode(HttpUtility.UrlPathEncode(webUrl + item.Url)) + "\">" + HttpUtility.HtmlEncode(item.Name) + "</a></li>"))
                + "</ul></body></html>"));
        }

        private static IEnumerable<Control> NewMenuControls(SPContext context, SPList list)
        {
            IEnumerable<SPFeature> features = context.Web.Features.Concat(context.Site.Features)
                .Concat(context.Site.WebApplication.Features).Concat(SPWebService.ContentService.Features);
            return features.SelectMany(f => f.Definition.Elements)
                .Where(e => e.Name.LocalName == "CustomAction" && e.Attribute("ControlClass") != null
                    && (string)e.Attribute("Location") == "Microsoft.SharePoint.StandardMenu" && (string)e.Attribute("GroupId") == "NewMenu"
                    && (string)e.Attribute("RegistrationType") == "List" && (string)e.Attribute("RegistrationId") == ((int)list.BaseTemplate).ToString())
                .OrderBy(e => (int?)e.Attribute("Sequence") ?? int.MaxValue)
                .Select(e => (Control)Activator.CreateInstance(Type.GetType((string)e.Attribute("ControlClass") + ", " + (string)e.Attribute("ControlAssembly"), true)))
                .ToList();
        }
    }
}
