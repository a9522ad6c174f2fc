/*
 * WCF operations, created per call, that check whether files exist, look up localized strings, and
 * create new .mmap map documents in the current web. Each operation catches its own exceptions and
 * traces them. It rethrows only when THROW_ERR is set; otherwise it returns a fallback such as
 * false, an empty string or "{}". CreateMmap validates the name and loads template bytes either
 * from SharePoint or as a blank map from the setup folder. It then saves them and returns the
 * editor URL, or a message string when validation or saving fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Elnerex.SharePoint.ConnectSP.Services {
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class Common : Elnerex.SharePoint.ConnectSP.Common, ICommon {

        public bool IsFileExists(string FileUrl) {
            // Stays false when the lookup throws and errors are not rethrown.
            bool exists = false;
            try {
                SPFile file = SPContext.Current.Web.GetFile(FileUrl);
                if (file != null && file.Exists) {
                    exists = true;
                }
            } catch (Exception ex) {
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                if (Elnerex.SharePoint.ConnectSP.Common.THROW_ERR) {
                    throw;
                }
            }
            return exists;
        }

        public string GetLocalizedString(string Key) {
            try {
                return Localization.GetResourceString(Key);
            } catch (Exception ex) {
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                if (Elnerex.SharePoint.ConnectSP.Common.THROW_ERR) {
                    throw;
                } 
                // Only reached when THROW_ERR is off.
                return "";
            }
        }

        /// <summary>
        /// Returns multiple localized string in json format.
        /// </summary>
        public string GetLocalizedStrings(ArrayList strings) {

            string value = "";
            var localizedStrings = new Dictionary<string, object>();

            try {
                // Every element must be a string. A non-string element or a duplicate key throws
                // and stops the loop, but the keys already gathered are still serialized below.
                foreach(string key in strings) {
                    value = Localization.GetResourceString(key);
                    localizedStrings.Add(key, value);
                    // Comma-separated values become arrays, so "a,b" serializes as ["a","b"]
                    // instead of one string.
                    if (value.Contains(",")) {
                        localizedStrings[key] = value.Split(",".ToCharArray());
                    }
                }
            } catch (Exception ex) {
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                if (Elnerex.SharePoint.ConnectSP.Common.THROW_ERR) {
                    throw;
                }
            }

            try {
                JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                return jsSerializer.Serialize(localizedStrings);
            } catch (Exception ex) {
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                if (Elnerex.SharePoint.ConnectSP.Common.THROW_ERR) {
                    throw;
                } else {
                    // Empty JSON object so the client still receives parseable output.
                    return "{}";
                }
            }
        }

        /// <summary>
        /// The result is either an editor URL or a human-readable message, and callers have to
        /// distinguish the two.
        /// </summary>
        public string CreateMmap(string filename, string rootfolder, string source, string templatePath) {
            bool isBlankMap = true;
            try {
                //  validations
                if (String.IsNullOrEmpty(filename.Trim())) {
                    return Localization.GetResourceString("NewForm_Validation_Blank");
                }
                // " plan " becomes "plan.mmap"; the extension is always appended.
                string fname = filename.Trim() + ".mmap";
                if (fname.IndexOfAny(Path.GetInvalidFileNameChars()) != -1) {
                    return Localization.GetResourceString("NewForm_Validation_BadCharacters");
                }

                // The template path is checked against path characters rather than file-name
                // characters, because it may contain separators.
                if (templatePath.IndexOfAny(Path.GetInvalidPathChars()) != -1) {
                    return Localization.GetResourceString("NewForm_Validation_BadCharacters");
                }

                string webRelativePath = "";

                // With no root folder, the map lands at the web's root, e.g. "plan.mmap".
                if (String.IsNullOrEmpty(rootfolder)) {
                    webRelativePath = fname;
                }
                else {
                    webRelativePath = SPContext.Current.Web.GetFolder(rootfolder) + "/" + fname;
                }

                // An existing name is refused rather than overwritten.
                if (SPContext.Current.Web.GetFile(webRelativePath).Exists) {
                    return Localization.GetResourceString("NewForm_Validation_ExistingName");
                }

                byte[] fileByte = null;
                if (!String.IsNullOrEmpty(templatePath)) {
                    // A supplied template is read from SharePoint; clearing isBlankMap then
                    // selects the template-specific event log text if saving fails.
                    isBlankMap = false;
                    fileByte = SharePointOperations.ReadFileFromSharePoint("", templatePath);
                }
                else {
                    templatePath = SPUtility.GetGenericSetupPath(@"TEMPLATE\LAYOUTS\Elnerex");
                    string languageFolder = "en";
                    string template = "blank.mmap";
                    // Both arguments are out parameters, so the "en" and "blank.mmap" values above
                    // are always replaced by whatever GetBlankMapName assigns.
                    SharePointOperations.GetBlankMapName(out languageFolder, out template);
                    templatePath = Path.GetFullPath(Path.Combine(templatePath, "ElnerexTemplates", languageFolder, template));

                    // A missing blank template is recorded in the event log before failing with a
                    // localized message.
                    if (!System.IO.File.Exists(templatePath)) {
                        EventProvider.WriteError("New blank map '{0}' configuration failed. Exception details below.\r\n{1}"
                            .Replace("{0}", webRelativePath).Replace("{1}", templatePath + " does not exists."), EventId.eNewMapBlankConfigurationFailed);
                        throw new Exception(Localization.GetResourceString("WebPart_Error_CannotLoadMap"));
                    }

                    fileByte = System.IO.File.ReadAllBytes(templatePath);
                }

                if (fileByte == null) {
                    throw new Exception(Localization.GetResourceString("WebPart_Error_CannotLoadMap"));
                }

                // Marks the form digest as validated in this request's item store before the
                // write; the flag lasts only for the current request.
                HttpContext.Current.Items["FormDigestValidated"] = true;
                try {
                    try {
                        ConnectSPLicense.ApplyLicense(SPContext.Current.Web.CurrentUser, SPContext.Current.Web);
                        SharePointOperations.SaveDocument(fileByte, SPContext.Current.Web.Url + "/" + webRelativePath);
                    } catch (Exception ex) {
                        // The inner catch writes the event log entry and, with THROW_ERR off,
                        // returns the failure message directly. The outer catch is reached only
                        // when this one rethrows or its own logging throws.
                        if (isBlankMap) {
                            EventProvider.WriteError("New blank map '{0}' configuration failed. Exception details below.\r\n{1}"
                                .Replace("{0}", webRelativePath).Replace("{1}", ex.ToString()), EventId.eNewMapBlankConfigurationFailed);
                        }
                        else {
                            EventProvider.WriteError("New map '{0}' creation from template ({1}) failed. Please deactivate/activate Elnerex templates feature under Site collection features. If problem persists, make sure user has proper access to ElnerexTemplates library. Exception details below.\r\n{2}"
                                .Replace("{0}", webRelativePath).Replace("{1}", templatePath).Replace("{2}", ex.ToString()), EventId.eNewMapBlankConfigurationFailed);
                        }
                        if (Elnerex.SharePoint.ConnectSP.Common.THROW_ERR) {
                            throw;
                        }
                        else {
                            return String.Format(Localization.GetResourceString("NewForm_MapCreationFailed"), ex.Message);
                        }
                    }
                } catch (Exception ex) {
                    Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                    if (Elnerex.SharePoint.ConnectSP.Common.THROW_ERR) {
                        throw;
                    }
                    else {
                        return String.Format(Localization.GetResourceString("NewForm_MapCreationFailed"), ex.Message);
                    }
                }

                //  for trialing scenarios - use full url in 'source'
                try {
                    Uri sourceUri = new Uri(source);
                    source = source.Replace(sourceUri.GetLeftPart(UriPartial.Authority), "");
                } catch { }

                // The root web's "/" is dropped to avoid "//_layouts". With web "/sites/a" and
                // path "plan.mmap", the result starts
                // "/sites/a/_layouts/Elnerex/ConnectSP.aspx?mindMapUrl=plan.mmap&Mode=Edit".
                return ((SPContext.Current.Web.ServerRelativeUrl.Equals("/") ? "" : SPContext.Current.Web.ServerRelativeUrl) + "/_layouts/Elnerex/ConnectSP.aspx?mindMapUrl=" + Uri.EscapeDataString(webRelativePath) + "&Mode=Edit&Source=" + HttpUtility.UrlEncode(source));

            } catch (Exception ex) {
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                if (Elnerex.SharePoint.ConnectSP.Common.THROW_ERR) {
                    throw;
                }
                else {
                    // Returns the raw exception text as the message.
                    return ex.Message;
                }
            }
        }

        public string CreateDefaultMmap(string filename, string rootfolder, string source) {
            // An empty template path selects the blank map.
            return CreateMmap(filename, rootfolder, source, "");
        }
    }
}
