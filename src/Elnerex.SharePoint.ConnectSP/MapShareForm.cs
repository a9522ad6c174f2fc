/*
 * Accepts a posted map file on a layouts page and stores it at the absolute URL given in the
 * "filename" form field. OnLoad reads the first uploaded file into memory and checks the form
 * digest. It then checks that the target lies inside the current web before handing the bytes to
 * SharePointOperations.SaveDocument. Any error text is kept in returnMessage, and Render outputs
 * only that message, so a successful save produces an empty body.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Security.Permissions;
using System.Reflection;

namespace Elnerex.SharePoint.ConnectSP {

    /// <summary>
    /// Saves an uploaded map file to the given location of the current web
    /// </summary>
    public class MapShareForm : UnsecuredLayoutsPageBase {

        protected readonly string ELNEREX_LAYOUTS_PATH = Common.ELNEREX_LAYOUTS_PATH;

        protected readonly string ELNEREX_VTIBIN_PATH = Common.ELNEREX_VTIBIN_PATH;

        protected global::System.Web.UI.HtmlControls.HtmlInputFile ui_File;

        /// <summary>
        /// Holds the text of the caught error; stays empty on success.
        /// </summary>
        string returnMessage = string.Empty;

        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void OnLoad(EventArgs e) {

            // Requests without an uploaded file do nothing.
            if (this.Page.Request.Files.Count > 0) {

                string path = this.Page.Request.Form["filename"].Trim();

                HttpPostedFile httpPostedFile = Page.Request.Files[0];
                byte[] fileByteArray = new Byte[httpPostedFile.ContentLength];
                httpPostedFile.InputStream.Read(fileByteArray, 0, httpPostedFile.ContentLength);

                try {
                    if (!SPContext.Current.Web.ValidateFormDigest()) throw new SPException("The security validation for this page is invalid.");
                    if (!new Uri(SPContext.Current.Web.Url + "/").IsBaseOf(new Uri(path))) throw new SPException("The URL is invalid. It refers to a file that is not in the current Web.");
                    SharePointOperations.SaveDocument(fileByteArray, path);
                } catch (Exception ex) {
                    returnMessage = ex.Message;
                    Elnerex.SharePoint.ConnectSP.Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                    if (Common.THROW_ERR) {
                        throw;
                    }
                }
            }
        }

        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void Render(HtmlTextWriter writer) {
            if (!string.IsNullOrEmpty(returnMessage)) {
                writer.Write(returnMessage);
            }
        }
    }
}
