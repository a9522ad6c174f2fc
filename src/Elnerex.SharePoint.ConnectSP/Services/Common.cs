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
            bool flag = false;
            try {
                SPFile file = SPContext.Current.Web.GetFile(FileUrl);
                if (file != null && file.Exists) {
                    flag = true;
                }
            } catch (Exception ex) {
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                if (Elnerex.SharePoint.ConnectSP.Common.THROW_ERR) {
                    throw;
                }
            }
            return flag;
        }

        public string GetLocalizedString(string Key) {
            try {
                return Localization.GetResourceString(Key);
            } catch (Exception ex) {
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                if (Elnerex.SharePoint.ConnectSP.Common.THROW_ERR) {
                    throw;
                } 
                return "";
            }
        }

        /// <summary>
        /// Returns multiple localized string in json format.
        /// </summary>
        public string GetLocalizedStrings(ArrayList strings) {

            string sRes = "";
            var dtResult = new Dictionary<string, object>();

            try {
                foreach(string s in strings) {
                    sRes = Localization.GetResourceString(s);
                    dtResult.Add(s, sRes);
                    if (sRes.Contains(",")) {
                        dtResult[s] = sRes.Split(",".ToCharArray());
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
                return jsSerializer.Serialize(dtResult);
            } catch (Exception ex) {
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                if (Elnerex.SharePoint.ConnectSP.Common.THROW_ERR) {
                    throw;
                } else {
                    return "{}";
                }
            }
        }

        public string CreateMmap(string filename, string rootfolder, string source, string templatePath) {
            bool TEMPLATE_BASED = true;
            try {
                //  validations
                if (String.IsNullOrEmpty(filename.Trim())) {
                    return Localization.GetResourceString("NewForm_Validation_Blank");
                }
                string fname = filename.Trim() + ".mmap";
                if (fname.IndexOfAny(Path.GetInvalidFileNameChars()) != -1) {
                    return Localization.GetResourceString("NewForm_Validation_BadCharacters");
                }

                if (templatePath.IndexOfAny(Path.GetInvalidPathChars()) != -1) {
                    return Localization.GetResourceString("NewForm_Validation_BadCharacters");
                }

                string ServerRelativePath = "";

                if (String.IsNullOrEmpty(rootfolder)) {
                    ServerRelativePath = fname;
                }
                else {
                    ServerRelativePath = SPContext.Current.Web.GetFolder(rootfolder) + "/" + fname;
                }

                if (SPContext.Current.Web.GetFile(ServerRelativePath).Exists) {
                    return Localization.GetResourceString("NewForm_Validation_ExistingName");
                }

                byte[] fileByte = null;
                if (!String.IsNullOrEmpty(templatePath)) {
                    TEMPLATE_BASED = false;
                    fileByte = SharePointOperations.ReadFileFromSharePoint("", templatePath);
                }
                else {
                    templatePath = SPUtility.GetGenericSetupPath(@"TEMPLATE\LAYOUTS\Elnerex");
                    string lcid = "en";
                    string template = "blank.mmap";
                    SharePointOperations.GetBlankMapName(out lcid, out template);
                    templatePath = Path.GetFullPath(Path.Combine(templatePath, "ElnerexTemplates", lcid, template));

                    if (!System.IO.File.Exists(templatePath)) {
                        EventProvider.WriteError("New blank map '{0}' configuration failed. Exception details below.\r\n{1}"
                            .Replace("{0}", ServerRelativePath).Replace("{1}", templatePath + " does not exists."), EventId.eNewMapBlankConfigurationFailed);
                        throw new Exception(Localization.GetResourceString("WebPart_Error_CannotLoadMap"));
                    }

                    fileByte = System.IO.File.ReadAllBytes(templatePath);
                }

                if (fileByte == null) {
                    throw new Exception(Localization.GetResourceString("WebPart_Error_CannotLoadMap"));
                }

                HttpContext.Current.Items["FormDigestValidated"] = true;
                try {
                    try {
                        ConnectSPLicense.ApplyLicense(SPContext.Current.Web.CurrentUser, SPContext.Current.Web);
                        SharePointOperations.SaveDocument(fileByte, SPContext.Current.Web.Url + "/" + ServerRelativePath);
                    } catch (Exception ex) {
                        if (TEMPLATE_BASED) {
                            EventProvider.WriteError("New blank map '{0}' configuration failed. Exception details below.\r\n{1}"
                                .Replace("{0}", ServerRelativePath).Replace("{1}", ex.ToString()), EventId.eNewMapBlankConfigurationFailed);
                        }
                        else {
                            EventProvider.WriteError("New map '{0}' creation from template ({1}) failed. Please deactivate/activate Elnerex templates feature under Site collection features. If problem persists, make sure user has proper access to ElnerexTemplates library. Exception details below.\r\n{2}"
                                .Replace("{0}", ServerRelativePath).Replace("{1}", templatePath).Replace("{2}", ex.ToString()), EventId.eNewMapBlankConfigurationFailed);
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
                    Uri dummy = new Uri(source);
                    source = source.Replace(dummy.GetLeftPart(UriPartial.Authority), "");
                } catch { }

                return ((SPContext.Current.Web.ServerRelativeUrl.Equals("/") ? "" : SPContext.Current.Web.ServerRelativeUrl) + "/_layouts/Elnerex/ConnectSP.aspx?mindMapUrl=" + Uri.EscapeDataString(ServerRelativePath) + "&Mode=Edit&Source=" + HttpUtility.UrlEncode(source));

            } catch (Exception ex) {
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                if (Elnerex.SharePoint.ConnectSP.Common.THROW_ERR) {
                    throw;
                }
                else {
                    return ex.Message;
                }
            }
        }

        public string CreateDefaultMmap(string filename, string rootfolder, string source) {
            return CreateMmap(filename, rootfolder, source, "");
        }
    }
}
