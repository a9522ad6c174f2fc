/*
 * Web part display-name attribute that takes its name from the resource string for the given ID,
 * looked up once when constructed.
 */
using System.Web.UI.WebControls.WebParts;         
namespace Elnerex.SharePoint.ConnectSP {
    public class LocalizedWebDisplayName : WebDisplayNameAttribute {
        public LocalizedWebDisplayName(string resId) {
            DisplayNameValue = Localization.GetResourceString(resId);            
        }
    }
}
