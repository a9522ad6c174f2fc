/*
 * Provides service operations for the pages: a file-existence check in the current web, lookups of
 * localized strings one at a time or as a JSON batch, and creation of a new .mmap mind map file. A
 * new map is copied either from a template read out of SharePoint or from a blank map on the
 * server's file system, and the result is an editor URL. Every operation reads SPContext.Current,
 * so it needs a SharePoint request context. Errors are traced and rethrown when
 * ConnectSP.Common.THROW_ERR is set; otherwise they become false, "", "{}" or a message string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Web.Script.Serialization;
using Microsoft.SharePoint.Utilities;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.IO;
using System.Reflection;
using Microsoft.SharePoint.Security;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class Common : ICommon
    {
        /// <summary>
        /// The URL is resolved against the current web; a missing file, a null result or any
        /// exception gives false.
        /// </summary>
        public bool IsFileExists(string FileUrl)
        {
            bool fExist = false;
            try
            {
                SPFile sfile = SPContext.Current.Web.GetFile(FileUrl);

                if (sfile != null && sfile.Exists)
                {
                    fExist = true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
                if (ConnectSP.Common.THROW_ERR) throw;
            }

            return fExist;
        }

        public string GetLocalizedString(string Key)
        {
            try
            {
                return Localization.GetResourceString(Key);
            }
            catch (Exception ex)
            {
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
                if (ConnectSP.Common.THROW_ERR) throw;
                // An empty string is the fallback when the key cannot be resolved and errors are
                // not rethrown.
                return "";
            }
        }

        /// <summary>
        /// Returns a JSON object mapping each key to its string, or to an array when the string
        /// holds commas, e.g. "Low,High" becomes ["Low","High"].
        /// </summary>
        public string GetLocalizedStrings(ArrayList strings)
        {
            string value = "";
            Dictionary<string, object> values = new Dictionary<string, object>();
            try
            {
                // A duplicate key makes Add throw, and a non-string element makes the cast throw;
                // either one stops the loop, and the keys gathered so far are still serialized
                // below.
                foreach (string key in strings)
                {
                    value = Localization.GetResourceString(key);
                    values.Add(key, value);

                    if (value.Contains(","))
                    {
                        values[key] = value.Split(",".ToCharArray());
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
                if (ConnectSP.Common.THROW_ERR) throw;
            }

            try
            {
                var jss = new JavaScriptSerializer();
                return jss.Serialize(values);
            }
            catch (Exception ex)
            {
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
                if (ConnectSP.Common.THROW_ERR) throw;
                return "{}";
            }
        }

        /// <summary>
        /// The returned string is one of three things: a localized validation message, an error
        /// message, or the editor URL of the new map.
        /// </summary>
        public string CreateMmap(string filename, string rootfolder, string source, string templatePath)
        {
            bool empty = true;

            try
            {
                // A null filename throws here and ends in the outer catch, which returns the
                // exception message.
                if (string.IsNullOrEmpty(filename.Trim()))
                    return Localization.GetResourceString("NewForm_Validation_Blank");

                // Example: " Plan " becomes "Plan.mmap"; the extension is always added, so the
                // check below covers the final name.
                var fileName = filename.Trim() + ".mmap";

                if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
                    return Localization.GetResourceString("NewForm_Validation_BadCharacters");

                // An empty templatePath passes this check and selects the blank map path further
                // down; a null one throws here.
                if (templatePath.IndexOfAny(Path.GetInvalidPathChars()) != -1)
                    return Localization.GetResourceString("NewForm_Validation_BadCharacters");

                string newUploadPath;
                // Without a root folder the path stays relative to the current web, e.g.
                // "Plan.mmap".
                if (string.IsNullOrEmpty(rootfolder))
                {
                    newUploadPath = fileName;
                }
                else
                {
                    newUploadPath = SPContext.Current.Web.GetFolder(rootfolder) + "/" + fileName;
                }

                // An existing file at the target path is never overwritten; its name is reported
                // back as taken.
                if (SPContext.Current.Web.GetFile(newUploadPath).Exists)
                {
                    return Localization.GetResourceString("NewForm_Validation_ExistingName");
                }


                byte[] documentContent = null;
                if (!string.IsNullOrEmpty(templatePath))
                {
                    empty = false;
                    // empty = false marks the template case, which picks the longer error message
                    // if saving fails.
                    documentContent = SharePointOperations.ReadFileFromSharePoint("", templatePath);
                }
                else
                {
                    // Read the map
                    // resolve the root path
                    templatePath = SPUtility.GetCurrentGenericSetupPath(@"TEMPLATE\LAYOUTS\Elnerex");
                    // These starting values are always replaced, because GetBlankMapName assigns
                    // both out parameters.
                    string locale = "en", mapFileName = "blank.mmap";

                    SharePointOperations.GetBlankMapName(out locale, out mapFileName);
                    // Builds the path under the server's LAYOUTS folder as
                    // ...\Elnerex\MindjetTemplates\<locale>\<mapFileName>; GetFullPath normalizes
                    // it before the existence check.
                    templatePath = Path.GetFullPath(templatePath + @"\MindjetTemplates\" + locale + @"\" + mapFileName);

                    if (!System.IO.File.Exists(templatePath))
                    {
                        EventProvider.WriteError("New blank map '{0}' configuration failed. Exception details below.\r\n{1}"
                            .Replace("{0}", newUploadPath).Replace(@"{1}", templatePath + " does not exists."),
                            LogMessages.MAP_FAILED_EVENTID);

                        throw new Exception(string.Format(Localization.GetResourceString("NewForm_MapCreationFailed"), templatePath));
                    }
                    documentContent = System.IO.File.ReadAllBytes(templatePath);
                }

                // Covers a template read that gave back no content, so nothing empty is ever
                // saved.
                if (documentContent == null)
                {
                    throw new Exception(string.Format(Localization.GetResourceString("NewForm_MapCreationFailed"), ""));
                }

                // Checks the request's form digest before any write; a failed check throws into
                // the outermost catch, so no file is created.
                SPUtility.ValidateFormDigest();
                try
                {
                    try
                    {
                        // The license step runs before the save, so if it throws, no file is
                        // written.
                        ConnectSPLicense.ApplyLicense(SPContext.Current.Web.CurrentUser, SPContext.Current.Web);
                        SharePointOperations.SaveDocument(documentContent, SPContext.Current.Web.Url + "/" + newUploadPath);
                    }
                    catch (Exception ex)
                    {
                        if (empty)
                        {
                            EventProvider.WriteError("New blank map '{0}' configuration failed. Exception details below.\r\n{1}"
                                    .Replace("{0}", newUploadPath).Replace(@"{1}", ex.ToString()),
                                    LogMessages.MAP_FAILED_EVENTID);
                        }
                        else
                        {
                            EventProvider.WriteError("New map '{0}' creation from template ({1}) failed. Please deactivate/activate Elnerex templates feature under Site collection features. If problem persists, make sure user has proper access to ElnerexTemplates library. Exception details below.\r\n{2}"
                                    .Replace("{0}", newUploadPath).Replace(@"{1}", templatePath).Replace(@"{2}", ex.ToString()),
                                    LogMessages.MAP_FAILED_EVENTID);
                        }
                        if (ConnectSP.Common.THROW_ERR) throw;
                        return string.Format(Localization.GetResourceString("NewForm_MapCreationFailed"), ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
                    if (ConnectSP.Common.THROW_ERR) throw;
                    return string.Format(Localization.GetResourceString("NewForm_MapCreationFailed"), ex.Message);
                }

                return (SPContext.Current.Web.ServerRelativeUrl.Equals("/") ? "" : SPContext.Current.Web.ServerRelativeUrl) +
                    "/_layouts/15/Elnerex/ConnectSP.aspx?mindMapUrl=" +
                    Uri.EscapeDataString(newUploadPath) +
                    "&Mode=Edit&Source=" +
                    Uri.EscapeDataString(SPContext.Current.Web.GetServerRelativeUrlFromUrl(source));
            }
            catch (Exception ex)
            {
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
                if (ConnectSP.Common.THROW_ERR) throw;
                return ex.Message;
            }
        }


        /// <summary>
        /// Passing "" as templatePath selects the blank map from the server's file system.
        /// </summary>
        public string CreateDefaultMmap(string filename, string rootfolder, string source)
        {
            return CreateMmap(filename, rootfolder, source, "");
        }
    }
}
