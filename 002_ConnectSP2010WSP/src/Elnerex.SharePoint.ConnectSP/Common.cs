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

        // Pages: the layouts and _vti_bin folders of the program (relative to a web's url) and its services' urls
        public const string ELNEREX_LAYOUTS_PATH = "_layouts/Elnerex/";
        public const string ELNEREX_VTIBIN_PATH = "_vti_bin/Elnerex/";

        /// <summary>The url of one of the program's services on the current web (the task service by default).</summary>
        public static string GetServiceUrl(string svc = "Tasks.svc")
        {
            return Microsoft.SharePoint.SPContext.Current.Web.Url + "/" + ELNEREX_VTIBIN_PATH + svc;
        }
    }
}
