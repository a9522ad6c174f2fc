using System.Threading;
using Microsoft.SharePoint;

namespace Elnerex.SharePoint.ConnectSP
{
    /// <summary>
    /// Reads and writes documents of the current site collection for the services and pages.
    /// </summary>
    public static class SharePointOperations
    {
        /// <summary>
        /// Content of a document; an empty site url means the current site collection.
        /// </summary>
        public static byte[] ReadFileFromSharePoint(string siteUrl, string fileUrl)
        {
            // With an empty url a second SPSite is opened on the current collection's url, so the
            // using block disposes only that copy and never the context's own site. That branch
            // needs a request with a SharePoint context.
            using (SPSite site = string.IsNullOrEmpty(siteUrl) ? new SPSite(SPContext.Current.Site.Url) : new SPSite(siteUrl))
            {
                using (SPWeb web = site.RootWeb)
                {
                    SPFile file = web.GetFile(fileUrl);
                    // A missing document gives null, not an exception; callers must test for it.
                    return file.Exists ? file.OpenBinary() : null;
                }
            }
        }

        /// <summary>
        /// Language folder (en, de, fr, jp as the templates feature lays them out) and file name of the blank map.
        /// </summary>
        public static void GetBlankMapName(out string languageFolder, out string fileName)
        {
            // Only these three UI cultures get their own folder; every other LCID, other German
            // locales such as 2055 included, falls back to en.
            switch (Thread.CurrentThread.CurrentUICulture.LCID)
            {
                case 1031: languageFolder = "de"; break;
                case 1036: languageFolder = "fr"; break;
                case 1041: languageFolder = "jp"; break;
                default: languageFolder = "en"; break;
            }
            fileName = Localization.GetResourceString("NewForm_StubFileName");
            if (string.IsNullOrEmpty(fileName)) fileName = "blank.mmap";
        }

        /// <summary>
        /// Saves (or overwrites) a document at its absolute url, as the current user.
        /// </summary>
        public static void SaveDocument(byte[] content, string fileUrl)
        {
            // OpenWeb without arguments opens the web the url points into, so the document lands
            // under that web and not the collection root.
            using (SPSite site = new SPSite(fileUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SaveDocument(web, content, fileUrl);
                }
            }
        }

        /// <summary>
        /// True when the collection holds a list with that title.
        /// </summary>
        public static bool DoesListExist(SPListCollection lists, string title)
        {
            return lists.TryGetList(title) != null;
        }

        /// <summary>
        /// Saves (or overwrites) a document of the web at its url (absolute or relative to the web).
        /// </summary>
        public static void SaveDocument(SPWeb web, byte[] content, string fileUrl)
        {
            // The caller's setting is kept and put back in finally, so the web leaves as it came
            // in, even when Add throws.
            bool unsafeUpdates = web.AllowUnsafeUpdates;
            try
            {
                web.AllowUnsafeUpdates = true;
                // The folder is everything before the last slash: "sites/docs/a.mmap" gives
                // "sites/docs". A url with no slash makes Substring throw. The true argument
                // overwrites an existing document.
                web.GetFolder(fileUrl.Substring(0, fileUrl.LastIndexOf('/'))).Files.Add(fileUrl, content, true);
            }
            finally
            {
                web.AllowUnsafeUpdates = unsafeUpdates;
            }
        }
    }
}
