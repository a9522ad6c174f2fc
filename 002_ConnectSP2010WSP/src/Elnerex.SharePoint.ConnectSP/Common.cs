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
    }
}
