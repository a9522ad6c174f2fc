/*
 * Web part description attribute that takes its text from the resource string for the given ID,
 * looked up once when constructed.
 */
using System.Web.UI.WebControls.WebParts;
namespace Elnerex.SharePoint.ConnectSP {
    public class LocalizedWebDescription:WebDescriptionAttribute {
        public LocalizedWebDescription(string resId) {
            DescriptionValue = Localization.GetResourceString(resId);
        }
        
    }
}
