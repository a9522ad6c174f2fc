/*
 * Creates a templates document library in a site and fills it with template files from the
 * SharePoint setup folder, once for each language the site offers, when the feature is activated
 * or upgraded. Both events call loadAllLanguageTemplates, which picks the languages, stores each
 * one in the language field and calls initializeLanguageTemplates. That method creates the library
 * only if no list with the localized title exists, then uploads the files. The creation and upload
 * steps read the language field rather than a parameter, so the field must be set before they run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;

namespace Elnerex.SharePoint.ConnectSP.Features.ConnectSPTemplates
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("b9a29f4c-1b97-4b97-82e4-5b598615ed05")]
    public class ConnectSPTemplatesEventReceiver : SPFeatureReceiver
    {
        const String ELNEREX = "Elnerex";
        /// <summary>
        /// LCID of the pass in progress. It is set by loadAllLanguageTemplates and read by
        /// createTemplatesDocumentLibrary and populateArbitraryLanguageSpecificTemplates to choose
        /// localized titles and the source folder.
        /// </summary>
        uint language;

        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(ELNEREX, TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSPTemplates.EventReceiver.FeatureActivated-Start");
                loadAllLanguageTemplates(properties);
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(ELNEREX, TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSPTemplates.EventReceiver.FeatureActivated-End");
            }
            catch (Exception exception)
            {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(ELNEREX, TraceSeverity.Unexpected, EventSeverity.Error), TraceSeverity.Unexpected,
                    "There was an error in Connect SP Templates Feature Activation: " + exception.Message, exception.StackTrace);
                throw;
            }

        }


        /// <summary>
        /// Nothing is removed on deactivation; the library and the uploaded files remain.
        /// </summary>
        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters)
        {
            try
            {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(ELNEREX, TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSPTemplates.EventReceiver.FeatureUpgrading-Start");
                loadAllLanguageTemplates(properties);
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(ELNEREX, TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSPTemplates.EventReceiver.FeatureUpgrading-End");
            }
            catch (Exception exception)
            {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(ELNEREX, TraceSeverity.Unexpected, EventSeverity.Error), TraceSeverity.Unexpected,
                    "There was an error in Connect SP Templates Feature Upgrading: " + exception.Message, exception.StackTrace);
                throw;
            }
        }

        #region Utility methods

        /// <summary>
        /// Accepts only web- or site-scoped features: a web gives its own URL, a site collection
        /// gives the URL of its root web, and any other parent throws.
        /// </summary>
        private static String GetCurrentWebUrl(SPFeatureReceiverProperties properties)
        {
            if (properties.Feature.Parent is SPWeb)
            {
                return ((SPWeb)properties.Feature.Parent).Url;
            }
            if (properties.Feature.Parent is SPSite)
            {
                return ((SPSite)properties.Feature.Parent).RootWeb.Url;
            }

            throw new Exception("Unable to retrieve SPWeb -  this feature is not Site or Web-scoped.");
        }
        /// <summary>
        /// Same scope rule as GetCurrentWebUrl. A web-scoped feature yields the site collection
        /// that contains the web, so callers then open a web from that site instead of using the
        /// feature's web directly.
        /// </summary>
        private static SPSite GetCurrentSiteCollection(SPFeatureReceiverProperties properties)
        {
            if (properties.Feature.Parent is SPWeb)
            {
                return ((SPWeb)properties.Feature.Parent).Site;
            }
            if (properties.Feature.Parent is SPSite)
            {
                return (SPSite)properties.Feature.Parent;
            }
            throw new Exception("Unable to retrieve SPWeb -  this feature is not Site or Web-scoped.");
        }

        /// <summary>
        /// Looks the library up by its title localized for the given language, so languages with
        /// different titles get separate libraries and languages with the same title share one.
        /// Files are uploaded on every call, whether the library was just created or already
        /// existed, so an upgrade uploads them again.
        /// </summary>
        private void initializeLanguageTemplates(SPFeatureReceiverProperties properties, uint language)
        {
            try
            {
                SPSite site = GetCurrentSiteCollection(properties);
                using (SPWeb web = site.OpenWeb())
                {
                    if (!SharePointOperations.DoesListExist(web.Lists, Localization.GetResourceString("Templates_Library_Title", language)))
                    {
                        createTemplatesDocumentLibrary(properties);
                    }
                    populateTemplatesWithDefaults(properties);
                }
            }
            catch (Exception exception)
            {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(ELNEREX, TraceSeverity.Unexpected, EventSeverity.Error), TraceSeverity.Unexpected,
                    "There was an error in 'initializeLanguageTemlates'." + exception.Message, exception.StackTrace);
                throw;
            }
        }

        private void createTemplatesDocumentLibrary(SPFeatureReceiverProperties properties)
        {
            //open the parent web object which the feature is scoped to and create the templates library for it.
            SPSite site = GetCurrentSiteCollection(properties);
            using (SPWeb web = site.OpenWeb())
            {
                // Lists.Add returns the new list's Guid, which is used to fetch the list and hide
                // it from Quick Launch. The list's own Update call is needed for that setting to
                // be saved.
                Guid newListGuid = web.Lists.Add(Localization.GetResourceString("Templates_Library_Title", language), Localization.GetResourceString("Templates_Library_Desc", language), SPListTemplateType.DocumentLibrary);
                web.Update();
                SPList templatesList = web.Lists[newListGuid];
                templatesList.OnQuickLaunch = false;
                templatesList.Update();
            }

        }
        /// <summary>
        /// Copies each file that sits directly in the language folder, not in its subfolders, into
        /// the templates library for the current language field, keeping the file name.
        /// </summary>
        private void populateArbitraryLanguageSpecificTemplates(SPFeatureReceiverProperties properties)
        {
            SPSite site = GetCurrentSiteCollection(properties);
            using (SPWeb web = site.OpenWeb())
            {
                String filename;
                String path = SPUtility.GetVersionedGenericSetupPath(@"TEMPLATE\LAYOUTS\Elnerex", 15);
                string languageFolder = "en";
                // The LCIDs are distinct, so at most one test matches. For 1036 the folder becomes
                // ...\TEMPLATE\LAYOUTS\Elnerex\MindjetTemplates\fr under the version-15 setup
                // path, while 1033 or any unlisted language falls back to en.
                if (language == 1031) languageFolder = "de";
                if (language == 1036) languageFolder = "fr";
                if (language == 1041) languageFolder = "jp"; 
                path = Path.GetFullPath(path + @"\MindjetTemplates" + "\\" + languageFolder);
                // If there is no folder for the language, the method returns without uploading
                // anything.
                if (Directory.Exists(path))
                {
                    String[] files = Directory.GetFiles(path);
                    foreach (string filePath in files)
                    {
                        filename = System.IO.Path.GetFileName(filePath);
                        byte[] fileContents = ReadFileFromFileSystem(path + "\\" + filename);
                        // The target URL comes from the list's root folder, found by the localized
                        // title, so a library with that title must already exist.
                        filename = getTemplatesListFullUrl(web, Localization.GetResourceString("Templates_Library_Title", language), filename);
                        SharePointOperations.SaveDocument(web, fileContents, filename);
                    }
                }
            }
        }

        /// <summary>
        /// A single step that hands off to the language-specific upload.
        /// </summary>
        private void populateTemplatesWithDefaults(SPFeatureReceiverProperties properties)
        {
            populateArbitraryLanguageSpecificTemplates(properties);
        }

        /// <summary>
        /// Finds the list by title and joins its root folder URL with the file name: a folder URL
        /// Templates and a file Plan.mmap give Templates/Plan.mmap.
        /// </summary>
        private string getTemplatesListFullUrl(SPWeb web, string listTitle, string filename)
        {
            SPList originalList = web.Lists[listTitle];
            return (originalList.RootFolder.Url + "/" + filename);
        }

        /// <summary>
        /// Reads the whole file into one array sized by the stream length cast to Int32.
        /// Stream.Read may return fewer bytes than asked, so the loop keeps reading at offset sum
        /// until Read returns 0. For a 10,000-byte file read as 4,096, 4,096 and 1,808 bytes, sum
        /// ends at 10,000. The finally block closes the file even if reading throws.
        /// </summary>
        private static Byte[] ReadFileFromFileSystem(string filePath)
        {
            Byte[] fileContents;

            var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            try
            {
                // Create a byte array of file stream length
                Int32 len = (Int32)fileStream.Length;
                fileContents = new Byte[len];

                //Read block of bytes from stream into the byte array
                Int32 count,
                    sum = 0;
                while ((count = fileStream.Read(fileContents, sum, len - sum)) > 0) sum += count;
            }
            finally
            {
                fileStream.Close();
            }
            return fileContents;
        }


        /// <summary>
        /// Uses reflection to test whether this SPWeb type has an IsMultilingual property. If it
        /// does, each supported UI culture is processed in turn; otherwise only the web's own
        /// Language is. Example: a web that supports 1033 and 1031 runs initializeLanguageTemplates
        /// twice, once with each LCID.
        /// </summary>
        private void loadAllLanguageTemplates(SPFeatureReceiverProperties properties)
        {
            SPSite site = GetCurrentSiteCollection(properties);
            using (SPWeb web = site.OpenWeb())
            {
                System.Reflection.PropertyInfo pi = web.GetType().GetProperty("IsMultilingual");
                if (pi != null)
                {
                    IEnumerable<CultureInfo> languageCultures = web.SupportedUICultures;
                    foreach (CultureInfo cultureUI in languageCultures)
                    {
                        language = (uint)cultureUI.LCID;
                        initializeLanguageTemplates(properties, language);
                    }
                }
                else
                {
                    // The value 1033 is used only when web is null.
                    language = web != null ? (uint)web.Language : 1033;
                    initializeLanguageTemplates(properties, language);
                }
            }
        }
        #endregion
    }
}
