/*
 * Implements the ICommon service operations, which run against the SharePoint web of the current
 * request. They check that a file exists, return localized resource strings one at a time or as a
 * single JSON object, and create a new .mmap file from a template, returning the link that opens
 * it for editing. Each call gets its own instance, and ASP.NET compatibility mode lets
 * SPContext.Current reach the request's site and web. The working methods trace caught exceptions
 * and rethrow them when ConnectSP.Common.THROW_ERR is set; otherwise they return a fallback value.
 */
using System;
using System.IO;
using System.Web;
using Microsoft.SharePoint;
using System.Collections.Generic;
using System.Collections;
using System.Web.Script.Serialization;
using Microsoft.SharePoint.Utilities;
using System.ServiceModel.Activation;
using System.ServiceModel;
using System.Reflection;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed),
    ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class Common : ICommon
    {
        /// <summary>
        /// Returns false when the file is missing, when GetFile returns null, or when the lookup
        /// throws while THROW_ERR is off.
        /// </summary>
        public bool IsFileExists(string FileUrl)
        {
            bool exists = false;
            try
            {
                SPFile file = SPContext.Current.Web.GetFile(FileUrl);
                if (file != null && file.Exists)
                {
                    exists = true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
                if (ConnectSP.Common.THROW_ERR) throw;
            }
            return exists;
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
                // With THROW_ERR off, a failed lookup returns an empty string, which the caller
                // cannot tell apart from an empty resource value.
                return "";
            }
        }

        /// <summary>
        /// Builds one JSON object keyed by the requested names. A value that contains a comma is
        /// stored as an array of its parts: a resource "Low,Medium,High" becomes
        /// ["Low","Medium","High"]. A value with no comma stays a plain string.
        /// </summary>
        public string GetLocalizedStrings(ArrayList strings)
        {
            string resStr = "";
            Dictionary<string, object> Res = new Dictionary<string, object>();
            try
            {
                foreach (string key in strings)
                {
                    resStr = Localization.GetResourceString(key);
                    // Add throws on a repeated key, and the foreach cast throws on an element that
                    // is not a string. The catch then ends the loop, so only the keys read before
                    // the failure reach the JSON.
                    Res.Add(key, resStr);
                    if (resStr.Contains(","))
                    {
                        Res[key] = resStr.Split(",".ToCharArray());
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
                System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer();
                return js.Serialize(Res);
            }
            catch (Exception ex)
            {
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
                if (ConnectSP.Common.THROW_ERR) throw;
                // If serialization fails, the result falls back to an empty JSON object.
                return "{}";
            }
        }

        /// <summary>
        /// Returns a single string. It is either a localized validation or error message, or, on
        /// success, the URL of the edit page for the new map, so the caller must tell them apart by
        /// content. The steps run in this order: name checks, template path check, existing-file
        /// check, template load, form digest check, save, licence.
        /// </summary>
        public string CreateMmap(string filename, string rootfolder, string source, string templatePath)
        {
            bool defaultTmpl = true;
            try
            {
                // A null filename throws at Trim, and the outer catch then returns the exception
                // message.
                if (string.IsNullOrEmpty(filename.Trim()))
                {
                    return Localization.GetResourceString("NewForm_Validation_Blank");
                }
                else
                {
                    // The extension is added before the invalid-character test: "Plan " is trimmed
                    // and becomes "Plan.mmap".
                    string correctFilename = filename.Trim() + ".mmap";
                    if (correctFilename.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
                    {
                        return Localization.GetResourceString("NewForm_Validation_BadCharacters");
                    }
                    // An empty templatePath passes this test and selects the default template
                    // further down. A null templatePath throws here and ends in the outer catch.
                    if (templatePath.IndexOfAny(Path.GetInvalidPathChars()) != -1)
                    {
                        return Localization.GetResourceString("NewForm_Validation_BadCharacters");
                    }
                    string url;
                    // Without a root folder, the name is relative to the current web. With one,
                    // the folder returned by GetFolder is joined to the name with a slash.
                    if (string.IsNullOrEmpty(rootfolder))
                    {
                        url = correctFilename;

                    }
                    else
                    {
                        url = SPContext.Current.Web.GetFolder(rootfolder) + "/" + correctFilename;
                    }
                    SPFile file = SPContext.Current.Web.GetFile(url);
                    // Existing files are never overwritten: a file already at the same
                    // web-relative URL returns the ExistingName message.
                    if (file.Exists)
                    {
                        return Localization.GetResourceString("NewForm_Validation_ExistingName");
                    }

                    byte[] blank = null;

                    if (!string.IsNullOrEmpty(templatePath))
                    {
                        defaultTmpl = false;
                        blank = SharePointOperations.ReadFileFromSharePoint("", templatePath);
                    }
                    else
                    {
                        // The default template lives under the SharePoint hive's
                        // TEMPLATE\LAYOUTS\Elnerex folder, in ElnerexTemplates\<language>\<blank
                        // map name>.
                        templatePath = SPUtility.GetGenericSetupPath("TEMPLATE\\LAYOUTS\\Elnerex");
                        string loc = "en";
                        string blankMapName;
                        // GetBlankMapName sets both out parameters, so the "en" assigned to loc
                        // above is replaced.
                        SharePointOperations.GetBlankMapName(out loc, out blankMapName);
                        templatePath = Path.GetFullPath(templatePath + "\\ElnerexTemplates\\" + loc + "\\" + blankMapName);
                        if (!System.IO.File.Exists(templatePath))
                        {
                            // A missing default template is logged here and then thrown as the
                            // CannotLoadMap message, which the outer catch returns.
                            EventProvider.WriteError("New blank map '{0}' configuration failed. Exception details below.\r\n{1}".Replace("{0}", url).Replace("{1}", templatePath + " does not exists."), EventId.eNewMapBlankConfigurationFailed);
                            throw new Exception(Localization.GetResourceString("WebPart_Error_CannotLoadMap"));
                        }
                        blank = System.IO.File.ReadAllBytes(templatePath);
                    }

                    // Catches a null result from reading a custom template out of SharePoint.
                    if (blank == null)
                    {
                        throw new Exception(Localization.GetResourceString("WebPart_Error_CannotLoadMap"));
                    }

                    // Throws when the request lacks a valid form digest, and the outer catch turns
                    // that into the returned message. Because the check comes after the validation
                    // above, validation messages still come back without a digest.
                    SPUtility.ValidateFormDigest();

                    string saveError = null;
                    try
                    {
                        try
                        {
                            // The document is saved to the absolute URL made from the web URL and
                            // the web-relative name.
                            SharePointOperations.SaveDocument(blank, SPContext.Current.Web.Url + "/" + url);
                        }
                        catch (Exception ex)
                        {
                            // The event text depends on where the template came from: the default
                            // blank map or a template read from SharePoint.
                            if (defaultTmpl)
                            {
                                EventProvider.WriteError("New blank map '{0}' configuration failed. Exception details below.\r\n{1}".Replace("{0}", url).Replace("{1}", ex.ToString()), EventId.eNewMapBlankConfigurationFailed);
                            }
                            else
                            {
                                EventProvider.WriteError("New map '{0}' creation from template ({1}) failed. Please deactivate/activate Elnerex templates feature under Site collection features. If problem persists, make sure user has proper access to ElnerexTemplates library. Exception details below.\r\n{2}".Replace("{0}", url).Replace("{1}", templatePath).Replace("{2}", ex.ToString()), EventId.eNewMapBlankConfigurationFailed);
                            }
                            if (ConnectSP.Common.THROW_ERR) throw;
                            // With THROW_ERR off, the failure becomes a localized message
                            // containing the exception text. It is returned after licensing, in
                            // place of the link.
                            saveError = string.Format(Localization.GetResourceString("NewForm_MapCreationFailed"), ex.Message);
                        }
                        // Runs after the save attempt whether or not the save succeeded. Its own
                        // exceptions are traced by the catch below and do not change the return
                        // value.
                        ConnectSPLicense.ApplyLicense(SPContext.Current.Web.CurrentUser, SPContext.Current.Site);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
                        if (ConnectSP.Common.THROW_ERR) throw;
                    }
                    if (saveError != null) return saveError;
                    // For url "Docs/Plan.mmap" and source "/a?x=1", the query gets
                    // mindMapUrl=Docs%2FPlan.mmap and Source=%2fa%3fx%3d1. EscapeDataString writes
                    // upper-case escapes and UrlEncode writes lower-case ones.
                    return SPContext.Current.Web.Url + "/_layouts/Elnerex/ConnectSP.aspx?mindMapUrl=" + Uri.EscapeDataString(url) + "&Mode=Edit&Source=" + HttpUtility.UrlEncode(source);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
                if (ConnectSP.Common.THROW_ERR) throw;
                // With THROW_ERR off, the exception message itself is the return value.
                return ex.Message;
            }
        }

        /// <summary>
        /// The empty template path sends CreateMmap to the default blank map on the file system.
        /// </summary>
        public string CreateDefaultMmap(string filename, string rootfolder, string source)
        {
            return CreateMmap(filename, rootfolder, source, "");
        }
    }
}
