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

        // Web application feature, handlers (webapp lane)
        public const string ELNEREX_LAYOUTS_PATH = "_layouts/Elnerex/";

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
    }
}
