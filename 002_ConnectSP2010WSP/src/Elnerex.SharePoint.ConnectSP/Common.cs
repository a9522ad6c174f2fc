namespace Elnerex.SharePoint.ConnectSP
{
    /// <summary>
    /// Helpers shared by the pages, handlers, services and features. The WCF class Services.Common derives from it,
    /// so the services reach these members as Common.X too.
    /// </summary>
    public class Common
    {
        public static readonly bool THROW_ERR = false;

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
                var section = System.Web.Configuration.WebConfigurationManager.GetSection("system.serviceModel/serviceHostingEnvironment")
                    as System.ServiceModel.Configuration.ServiceHostingEnvironmentSection;
                return section != null && section.MultipleSiteBindingsEnabled;
            }
        }

        /// <summary>
        /// Address of the service as the current request names it (differs from IIS's binding for custom ports).
        /// </summary>
        public static System.Uri GetBaseAddress()
        {
            return new System.Uri(System.Web.HttpContext.Current.Request.Url.GetLeftPart(System.UriPartial.Path));
        }

        // Licence and Central Administration
        /// <summary>A date and time as the licensed-user lists keep it (sortable, culture-invariant).</summary>
        public static string ConvertToFullDateTimeString(System.DateTime date)
        {
            return date.ToString("s", System.Globalization.CultureInfo.InvariantCulture);
        }

        // New-map dialog CreateNewMmap
        public const string ELNEREX_LAYOUTS_PATH = "_layouts/Elnerex/";
        public const string ELNEREX_VTIBIN_PATH = "_vti_bin/Elnerex/";

        /// <summary>Url of one of the project's services (Tasks.svc unless named) on the current web.</summary>
        public static string GetServiceUrl(string svc = "Tasks.svc")
        {
            return Microsoft.SharePoint.SPContext.Current.Web.Url + "/" + ELNEREX_VTIBIN_PATH + (svc ?? "Tasks.svc");
        }

        // Web application feature, handlers (webapp lane)
        public static System.Text.StringBuilder Serialize(object value)
        {
            var json = new System.Text.StringBuilder();
            new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value, json);
            return json;
        }

        public static void LogError(string message)
        {
            Trace.WriteTrace(message);
        }
            // Tasks service, TaskManager, GetTasks.ashx (services lane)
        /// <summary>A date as the task client sends it (ISO yyyy-MM-dd or the culture's short date).</summary>
        public static System.DateTime ConvertToShortDate(string date)
        {
            System.DateTime result;
            if (System.DateTime.TryParseExact(date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result))
                return result;
            return System.DateTime.Parse(date).Date;
        }

        /// <summary>A date as the task client and CAML's DateTime values take it (yyyy-MM-dd).</summary>
        public static string ConvertToShortDateTimeString(System.DateTime date)
        {
            return date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The first day of the current week in the current culture.</summary>
        public static System.DateTime GetFirstDayOfWeek()
        {
            System.DayOfWeek first = System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
            return System.DateTime.Today.AddDays(-(((int)System.DateTime.Today.DayOfWeek - (int)first + 7) % 7));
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
