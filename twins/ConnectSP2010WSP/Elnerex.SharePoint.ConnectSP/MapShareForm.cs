/*
 * Receives an uploaded file on a layouts page and passes its bytes, named by the 'filename' form
 * field, to SharePointOperations.SaveDocument. OnLoad records any error message in returnMessage,
 * and Render outputs only that message, so a successful upload produces an empty page.
 */
using System;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using System.Security.Permissions;

namespace Elnerex.SharePoint.ConnectSP
{
    public class MapShareForm : UnsecuredLayoutsPageBase
    {
        private string returnMessage = string.Empty;
        protected System.Web.UI.HtmlControls.HtmlInputFile ui_File;

        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void OnLoad(EventArgs e)
        {
            if (this.Page.Request.Files.Count > 0)
            {
                // A missing filename field becomes an empty string; only the first posted file is
                // used.
                string filename = (this.Page.Request.Form["filename"] ?? string.Empty).Trim();
                System.Web.HttpPostedFile uploadedFile = this.Page.Request.Files[0];
                byte[] uploadedFileContents = new byte[uploadedFile.ContentLength];
                uploadedFile.InputStream.Read(uploadedFileContents, 0, uploadedFile.ContentLength);

                try
                {

                    // The form digest is checked before saving, so a request without a valid
                    // digest never reaches SaveDocument and gets the exception message back
                    // instead.
                    SPUtility.ValidateFormDigest();
                    SharePointOperations.SaveDocument  (uploadedFileContents, filename );
                }
                catch (Exception ex)
                {
                    returnMessage = ex.Message;
                    Elnerex.SharePoint.ConnectSP.Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                    if (Common.THROW_ERR) { throw; }
                }
            }
        }

        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void Render(HtmlTextWriter writer)
        {
            if (!string.IsNullOrEmpty(returnMessage))
            {
                writer.Write(returnMessage);
            }
        }
    }
}
