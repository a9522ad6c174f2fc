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

        // Licence and Central Administration
        /// <summary>A date and time as the licensed-user lists keep it (sortable, culture-invariant).</summary>
        public static string ConvertToFullDateTimeString(System.DateTime date)
        {
            return date.ToString("s", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
