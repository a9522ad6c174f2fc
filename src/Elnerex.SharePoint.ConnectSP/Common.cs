using System;
using System.Globalization;
using System.ServiceModel.Configuration;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using System.Web.Script.Serialization;
using Microsoft.SharePoint;

namespace Elnerex.SharePoint.ConnectSP
{
    /// <summary>
    /// Helpers shared by the pages, handlers, services and features. The WCF class Services.Common derives from it,
    /// so the services reach these members as Common.X too.
    /// </summary>
    public class Common
    {
        /// <summary>
        /// False, so every catch that tests it swallows the error and reports it instead.
        /// </summary>
        public static readonly bool THROW_ERR = false;

        /// <summary>
        /// The layouts and _vti_bin folders of the program, relative to a web's url.
        /// </summary>
        public const string ELNEREX_LAYOUTS_PATH = "_layouts/Elnerex/";
        public const string ELNEREX_VTIBIN_PATH = "_vti_bin/Elnerex/";

        protected Common()
        {
        }

        /// <summary>
        /// serviceHostingEnvironment@multipleSiteBindingsEnabled of the web application's web.config (the web
        /// application feature sets it).
        /// </summary>
        public static bool MultipleBindingsEnabled
        {
            get
            {
                var section = WebConfigurationManager.GetSection("system.serviceModel/serviceHostingEnvironment") as ServiceHostingEnvironmentSection;
                // False when the section is missing or cannot be read as a
                // ServiceHostingEnvironmentSection.
                return section != null && section.MultipleSiteBindingsEnabled;
            }
        }

        /// <summary>
        /// Address of the service as the current request names it (differs from IIS's binding for custom ports).
        /// </summary>
        public static Uri GetBaseAddress()
        {
            // GetLeftPart(UriPartial.Path) keeps scheme, host, port and path, and drops query and
            // fragment. Only works inside an HTTP request.
            return new Uri(HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Path));
        }

        /// <summary>
        /// Url of one of the program's services on the current web (the task service unless named).
        /// </summary>
        public static string GetServiceUrl(string svc = "Tasks.svc")
        {
            // A null name also falls back to Tasks.svc; the default parameter covers only an
            // omitted argument. Needs an SPContext.
            return SPContext.Current.Web.Url + "/" + ELNEREX_VTIBIN_PATH + (svc ?? "Tasks.svc");
        }

        public static StringBuilder Serialize(object value)
        {
            var json = new StringBuilder();
            new JavaScriptSerializer().Serialize(value, json);
            return json;
        }

        public static void LogError(string message)
        {
            Trace.WriteTrace(message);
        }

        /// <summary>
        /// A message made safe inside a JavaScript string literal.
        /// </summary>
        public static string EscapeString(string value)
        {
            return HttpUtility.JavaScriptStringEncode(value);
        }

        /// <summary>
        /// A date and time as the licensed-user lists keep it (sortable, culture-invariant).
        /// </summary>
        public static string ConvertToFullDateTimeString(DateTime date)
        {
            // Format "s" gives yyyy-MM-ddTHH:mm:ss with no zone, so strings sort in time order.
            return date.ToString("s", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A date as the task client sends it (ISO yyyy-MM-dd or the culture's short date).
        /// </summary>
        public static DateTime ConvertToShortDate(string date)
        {
            DateTime result;
            // The exact ISO form is tried first, so such input never depends on the culture.
            // Otherwise DateTime.Parse uses the current culture and throws on text it cannot read,
            // including null.
            if (DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return result;
            return DateTime.Parse(date).Date;
        }

        /// <summary>
        /// A date as the task client and CAML's DateTime values take it (yyyy-MM-dd).
        /// </summary>
        public static string ConvertToShortDateTimeString(DateTime date)
        {
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The first day of the current week in the current culture.
        /// </summary>
        public static DateTime GetFirstDayOfWeek()
        {
            DayOfWeek first = Thread.CurrentThread.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
            // Adding 7 keeps the modulo non-negative. With Monday first: Wednesday is (3-1+7)%7 =
            // 2 days back, Sunday is (0-1+7)%7 = 6 days back.
            return DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek - (int)first + 7) % 7));
        }

        public static string SetSPHtml(string html, string orgNode, string replaceNode, string addStyle)
        {
            return new SPCommonTasks().SetSPHtml(html, orgNode, replaceNode, addStyle);
        }

        public static string GetXHTMLString(string html)
        {
            return new SPCommonTasks().GetXHTMLString(html);
        }
    }
}
