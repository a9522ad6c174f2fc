/*
 * Looks up localized strings in a single SharePoint resource file and reports the names of the
 * current UI culture. Every lookup builds a '$Resources:' key from the given id.
 */
using System;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint;
using System.Threading;

namespace Elnerex.SharePoint.ConnectSP
{
    public sealed class Localization
    {
        // Resource IDs (Culture Invariant File Identifier)
        private const string RESOURCE_FILE_ID = "mj.connectsp";  // format "Feature_ID,Filename_Withouth_Extension"
        public static string cEnglishUS = "en-US";

        private Localization()
        {
        }

        public static string GetResourceString(string id)
        {
                string resourceString = "";
            try
            {
                // The thread's UI culture is used only when a current web exists, otherwise LCID
                // 1033. Any exception, including one from reading the context, is traced and
                // yields an empty string unless Common.THROW_ERR is set.
                uint languageId = (SPContext.Current.Web != null) ? (uint)Thread.CurrentThread.CurrentUICulture.LCID : (uint)1033;
                resourceString = SPUtility.GetLocalizedString("$Resources:" + id, RESOURCE_FILE_ID, languageId);
            }
            catch (Exception ex)
            {
                Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                if (Common.THROW_ERR) { throw; }
            }

            return resourceString;
        }

        /// <summary>
        /// Unlike the overload above, exceptions from the lookup reach the caller.
        /// </summary>
        public static string GetResourceString(string id, uint language)
        {
            return SPUtility.GetLocalizedString("$Resources:" + id, RESOURCE_FILE_ID, language);
        }

        public static string GetLanguageGeneral()
        {
            // Parent culture name, e.g. 'de' for a 'de-DE' UI culture.
            return Thread.CurrentThread.CurrentUICulture.Parent.Name;
        }

        public static string GetLanguageSpecific()
        {
            return Thread.CurrentThread.CurrentUICulture.Name;
        }
    }
}
