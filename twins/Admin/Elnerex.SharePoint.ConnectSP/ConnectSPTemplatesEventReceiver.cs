/*
 * When the feature is activated on a site or web, makes sure a document library titled by the
 * localized "Templates_Library_Title" resource exists, creating it hidden from Quick Launch if
 * absent. It then uploads each file from a language-specific folder under the SharePoint LAYOUTS
 * setup path into that library. The web's language is stored in a field during activation and read
 * by every later helper, so it must be set before they run.
 */
#region

using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

#endregion

namespace Elnerex.SharePoint.ConnectSP
{
    [Guid("b9a29f4c-1b97-4b97-82e4-5b598615ed05")]
    public class ConnectSPTemplatesEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Locale id of the target web, set in FeatureActivated with 1033 as the fallback when no
        /// web is found.
        /// </summary>
        private uint language;

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPWeb web = GetCurrentWeb(properties);
            language = web != null ? web.Language : 1033;
            // The library is looked up by its localized title, so it is created only when no list
            // with that title exists; population runs on every activation either way.
            if (
                !SharePointOperations.DoesListExist(web.Lists,
                                                    Localization.GetResourceString("Templates_Library_Title", language)))
            {
                createTemplatesDocumentLibrary(properties);
            }
            populateTemplatesWithDefaults(properties);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        private static SPWeb GetCurrentWeb(SPFeatureReceiverProperties properties)
        {
            SPWeb web;

            // A web-scoped feature uses its own web and a site-scoped one uses the root web; any
            // other scope throws.
            if (properties.Feature.Parent is SPWeb)
            {
                web = (SPWeb) properties.Feature.Parent;
            }
            else if (properties.Feature.Parent is SPSite)
            {
                web = ((SPSite) properties.Feature.Parent).RootWeb;
            }
            else
            {
                throw new Exception("Unable to retrieve SPWeb -  this feature is not Site or Web-scoped.");
            }
            return web;
        }

        private void createTemplatesDocumentLibrary(SPFeatureReceiverProperties properties)
        {
            SPWeb web = GetCurrentWeb(properties);

            // The returned id is used to fetch the new list so it can be hidden from Quick Launch,
            // and list.Update persists that change.
            Guid id = web.Lists.Add(Localization.GetResourceString("Templates_Library_Title", language),
                                    Localization.GetResourceString("Templates_Library_Desc", language),
                                    SPListTemplateType.DocumentLibrary);
            web.Update();
            SPList list = web.Lists[id];
            list.OnQuickLaunch = false;
            list.Update();
        }

        private void populateArbitraryLanguageSpecificTemplates(SPFeatureReceiverProperties properties)
        {
            SPWeb web = GetCurrentWeb(properties);
            string filename;

            string templatesDirectory = SPUtility.GetGenericSetupPath(@"TEMPLATE\LAYOUTS\Elnerex");
            string languageTemplatesDirectory = "en";
            // Maps 1031 to "de", 1036 to "fr" and 1041 to "jp", with any other locale using "en";
            // 1036 gives ...\LAYOUTS\Elnerex\MindjetTemplates\fr.
            if (language == 1031) languageTemplatesDirectory = "de";
            if (language == 1036) languageTemplatesDirectory = "fr";
            if (language == 1041) languageTemplatesDirectory = "jp";
            templatesDirectory = Path.GetFullPath(templatesDirectory + @"\MindjetTemplates\" + languageTemplatesDirectory);
            // If the language folder does not exist, nothing is uploaded and no error is raised.
            if (Directory.Exists(templatesDirectory))
            {
                string[] filePaths = Directory.GetFiles(templatesDirectory);
                foreach (string filePath in filePaths)
                {
                    filename = Path.GetFileName(filePath);
                    byte[] content = ReadFileFromFileSystem(templatesDirectory + @"\" + filename);
                    // Each file is saved under the library's root folder URL followed by "/" and
                    // its file name.
                    filename = getTemplatesListFullUrl(web,
                                                       Localization.GetResourceString("Templates_Library_Title",
                                                                                      language), filename);
                    SharePointOperations.SaveDocument(web, content, filename);
                }
            }
        }

        private void populateTemplatesWithDefaults(SPFeatureReceiverProperties properties)
        {
            populateArbitraryLanguageSpecificTemplates(properties);
        }

        private string getTemplatesListFullUrl(SPWeb web, string listTitle, string filename)
        {
            // Indexing by title requires the library created or found in FeatureActivated to
            // exist.
            SPList list = web.Lists[listTitle];
            return list.RootFolder.Url + "/" + filename;
        }

        private static byte[] ReadFileFromFileSystem(string filePath)
        {
            byte[] buffer;
            var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            try
            {
                var length = (int) stream.Length;
                buffer = new byte[length];
                int count;
                int sum = 0;

                // Read may return fewer bytes than requested, so the loop continues until the
                // buffer is full or Read returns 0; the finally block closes the stream even if
                // reading throws.
                while ((count = stream.Read(buffer, sum, length - sum)) > 0)
                    sum += count;
            }
            finally
            {
                stream.Close();
            }
            return buffer;
        }
    }
}
