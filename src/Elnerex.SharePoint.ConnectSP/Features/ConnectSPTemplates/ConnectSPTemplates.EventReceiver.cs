/*
 * Creates a templates document library and uploads template files from disk into it when this
 * feature is activated or upgraded. Both events call loadAllLanguageTemplates, which opens the
 * feature's web and, for each language it picks, stores the language code in the language field
 * and calls initializeLanguageTemplates. That method creates the library if no list with the
 * localized title exists, then uploads every file in the language's folder under the SharePoint
 * setup path. The language field is shared state: createTemplatesDocumentLibrary and
 * populateArbitraryLanguageSpecificTemplates read it instead of taking the culture as a parameter,
 * so it must be set before initializeLanguageTemplates runs. Each helper opens and disposes its
 * own SPSite and SPWeb from the URL that GetCurrentWebUrl returns.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Linq;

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
        /// <summary>
        /// LCID of the language being processed; set by loadAllLanguageTemplates and read by the
        /// helpers that resolve the library title and the source folder.
        /// </summary>
        private uint language;

        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Failures are traced at Unexpected severity and rethrown, so activation fails visibly
            // instead of leaving a partly populated library.
            try {
            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSPTemplates.EventReceiver.FeatureActivated-Start");

            loadAllLanguageTemplates(properties);

        
            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSPTemplates.EventReceiver.FeatureActivated-End");
            } catch (Exception e) {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Unexpected, EventSeverity.Error), TraceSeverity.Unexpected, "There was an error in Connect SP Templates Feature Activation: " + e.Message, e.StackTrace);
                throw;
            }
        }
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
            // Upgrading repeats the full load, so the library check and the upload run again on
            // each upgrade action that reaches this method.
            try {
            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSPTemplates.EventReceiver.FeatureUpgrading-Start");

            loadAllLanguageTemplates(properties);

            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSPTemplates.EventReceiver.FeatureUpgrading-End");
            } catch (Exception e) {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Unexpected, EventSeverity.Error), TraceSeverity.Unexpected, "There was an error in Connect SP Templates Feature Upgrading: " + e.Message, e.StackTrace);
                throw;
            }
        }

        private static string GetCurrentWebUrl(SPFeatureReceiverProperties properties)
        {
            // A web-scoped feature resolves to its own web's URL and a site-scoped one to its root
            // web's URL; any other parent throws, and the calling event then traces and rethrows
            // that exception.
            if (properties.Feature.Parent is SPWeb)
                return ((SPWeb)properties.Feature.Parent).Url;

            if (properties.Feature.Parent is SPSite)
                return ((SPSite)properties.Feature.Parent).RootWeb.Url;

            throw new Exception("Unable to retrieve SPWeb -  this feature is not Site or Web-scoped.");
        }

        /// <summary>
        /// Create the templates library for the given culture if it is missing, then populate it with the default templates
        /// </summary>
        private void initializeLanguageTemplates(SPFeatureReceiverProperties properties, uint culture)
        {
            try {
            // The SPSite is built from the web URL, so OpenWeb here returns the web at that URL.
            using (SPSite site = new SPSite(GetCurrentWebUrl(properties)))
            {
                using (SPWeb web = site.OpenWeb()) 
                {
                    // The existence check uses the culture argument, while the creation helper
                    // uses the language field; loadAllLanguageTemplates sets both to the same
                    // value, so they agree when called through it.
                    if (!SharePointOperations.DoesListExist(web.Lists, Localization.GetResourceString("Templates_Library_Title", culture)))
                    {
                        createTemplatesDocumentLibrary(properties);
                    }

                    // The upload runs whether or not the library was just created, so it also runs
                    // against a library that already existed.
                    populateTemplatesWithDefaults(properties);
                }
            }
            }catch(Exception e){
                // The message is traced and rethrown to the calling feature event, which traces it
                // again before rethrowing.
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Unexpected, EventSeverity.Error), TraceSeverity.Unexpected, "There was an error in 'initializeLanguageTemlates'." + e.Message, e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Create the document library to hold templates
        /// </summary>
        private void createTemplatesDocumentLibrary(SPFeatureReceiverProperties properties)
        {
            using (SPSite site = new SPSite(GetCurrentWebUrl(properties)))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // Create the list
                    Guid templatesDocumentLibraryGuid = web.Lists.Add(Localization.GetResourceString("Templates_Library_Title", language),
                                                                      Localization.GetResourceString("Templates_Library_Desc", language),
                                                                      SPListTemplateType.DocumentLibrary);
                    web.Update();

                    // Hide from left navigation
                    SPList templatesList = web.Lists[templatesDocumentLibraryGuid];
                    // The list is looked up by the Guid returned from Add, so the localized title
                    // need not be resolved again; clearing OnQuickLaunch keeps the library out of
                    // the left navigation.
                    templatesList.OnQuickLaunch = false;
                    templatesList.Update();
                }
            }
        }

        /// <summary>
        /// Interrogate the pre-installed directory of legacy template files.
        /// For each, open the file, and open the existing ConnectSP Templates List, and upload it
        /// </summary>
        private void populateArbitraryLanguageSpecificTemplates(SPFeatureReceiverProperties properties)
        {
            using (SPSite site = new SPSite(GetCurrentWebUrl(properties)))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    string filename;
                    string templatesPath = SPUtility.GetGenericSetupPath(@"TEMPLATE\LAYOUTS\Elnerex");
                    
                    //figure out the correct language
                    string langDir = "en";
                    // Only three LCIDs are mapped, and every other value uses the "en" folder. For
                    // example, 1036 yields ...\ElnerexTemplates\fr, while 1040 falls through to
                    // ...\ElnerexTemplates\en.
                    if(language == 1031) langDir = "de";
                    if(language == 1036) langDir = "fr";
                    if(language == 1041) langDir = "jp";

                    templatesPath = Path.GetFullPath(Path.Combine(templatesPath, "ElnerexTemplates", langDir));
                    // A missing folder uploads nothing and raises no error.
                    if (Directory.Exists(templatesPath))
                    {
                        // Only files directly in the folder are taken; subfolders are not
                        // searched.
                        string[] templates = System.IO.Directory.GetFiles(templatesPath);
                        foreach (string template in templates)
                        {
                            filename = Path.GetFileName(template);
                            byte[] bytes = ReadFileFromFileSystem(Path.Combine(templatesPath, filename));
                            // The target URL is the library's root folder followed by the file
                            // name, with the library looked up by its localized title in the
                            // current language.
                            filename = getTemplatesListFullUrl(web, Localization.GetResourceString("Templates_Library_Title", language), filename);
                            SharePointOperations.SaveDocument(web, bytes, filename);
                        }
                    }
                }
            }
        }

        private void populateTemplatesWithDefaults(SPFeatureReceiverProperties properties)
        {
            populateArbitraryLanguageSpecificTemplates(properties);
        }

        /// <summary>
        /// Get the whole URI to the specified file, using the specified list
        /// </summary>
        private string getTemplatesListFullUrl(SPWeb web, string listTitle, string filename)
        {
            // Indexing Lists by title throws if no list has that title, so this relies on the
            // library having been found or created first.
            var list = web.Lists[listTitle];
            // Example: a root folder URL of "Lib" and a file name of "file.ext" give
            // "Lib/file.ext".
            return list.RootFolder.Url + "/" + filename; 

        }

        /// <summary>
        /// Using a stream, read a file into a byte array, and return
        /// </summary>
        private static byte[] ReadFileFromFileSystem(string filePath)
        {
            byte[] data;
            FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);

            try
            {
                // Length is cast to int and the buffer is sized to hold the whole file in one
                // array.
                int len = (int)fs.Length;
                data = new byte[len];

                int bytesRead;

                int offset = 0;
                // Read may return fewer bytes than requested, so the loop keeps reading at the
                // advancing offset until Read returns 0. For example, a 10-byte file read as 6 and
                // then 4 bytes ends at offset 10, and the next call asks for 0 bytes and stops. An
                // empty file gives len 0 and returns an empty array.
                while ((bytesRead = fs.Read(data, offset, len - offset)) > 0)
                {
                    offset += bytesRead;
                }
            }
            finally
            {
                // The finally block closes the stream even when a read throws.
                fs.Close();
            }
            return data;
        }

        private void loadAllLanguageTemplates(SPFeatureReceiverProperties properties)
        {
            using(SPSite site = new SPSite(GetCurrentWebUrl(properties))) {
            using(SPWeb web = site.OpenWeb()) {
                // Only the presence of an IsMultilingual property on the SPWeb type is tested, not
                // its value; when it is present, one pass runs for each culture in
                // SupportedUICultures.
                PropertyInfo isMLPropertyInfo = web.GetType().GetProperty("IsMultilingual");
                if (isMLPropertyInfo != null)
                {
                    var supportedCultures = web.SupportedUICultures;
                    foreach (var culture in supportedCultures)
                    {
                        // Each pass overwrites the language field before initializing, so the
                        // helpers see the current pass's culture. With two supported cultures, for
                        // example, the library check and the upload run twice, once per LCID.
                        this.language = (uint)culture.LCID;
                        initializeLanguageTemplates(properties, this.language);
                    }
                }
                else
                {
                    // Without that property, a single pass runs using the web's own Language, or
                    // 1033 when web is null.
                    this.language = web != null ? web.Language : 1033;
                    initializeLanguageTemplates(properties, this.language);
                }
            }}
        }
    }
}
