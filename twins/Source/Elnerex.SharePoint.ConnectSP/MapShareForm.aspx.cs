using System;
using System.Web;
using Microsoft.SharePoint.WebControls;
using System.Security.Permissions;
using Microsoft.SharePoint;
using System.Web.UI;
using System.Web.UI.HtmlControls;


namespace Elnerex.SharePoint.ConnectSP
{
/// <summary>
/// MapShareForm
/// This class implements the code-behind for the MapShareForm.aspx
/// </summary>
    public class MapShareForm : UnsecuredLayoutsPageBase
    {

        private string returnMessage = string.Empty;

        protected readonly string ELNEREX_LAYOUTS_PATH = Common.ELNEREX_LAYOUTS_PATH;
        protected readonly string ELNEREX_VTIBIN_PATH = Common.ELNEREX_VTIBIN_PATH;
        protected HtmlInputFile ui_File;

        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void OnLoad(EventArgs e)
        {
            // Only a post that carries a file does any work. Other requests render an empty
            // response.
            if (Page.Request.Files.Count > 0)
            {
                // Get the form values
                string fileName = Page.Request.Form["filename"].Trim();
                // Only the first posted file is saved.
                HttpPostedFile file = Page.Request.Files[0];
                byte[] content = new byte[file.ContentLength];
                file.InputStream.Read(content, 0, file.ContentLength);
                try
                {
                    // The data is posted from the client, so the form digest it carries is validated before saving
                    Microsoft.SharePoint.Utilities.SPUtility.ValidateFormDigest();
                    SharePointOperations.SaveDocument(content, fileName);
                }
                catch (Exception exp)
                {
                    // Stored so that Render writes it back as the whole response body.
                    returnMessage = exp.Message;
                    Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, exp);
                    if (Common.THROW_ERR) throw;
                }
            }
        }


        /// <summary>
        /// Replaces the page markup entirely. The output is empty on success and holds the error
        /// message on failure.
        /// </summary>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void Render(HtmlTextWriter writer)
        {
            // Render disregards the DataBind.  It simply writes to the writer.
            if (!string.IsNullOrEmpty(returnMessage))
                writer.Write(returnMessage);
        }        

    }
}
