/*
 * Web part property attributes whose display name, description and category text come from
 * Localization.GetResourceString when each attribute is constructed, using the thread's culture at
 * that moment.
 */
using System.Web.UI.WebControls.WebParts;

namespace Elnerex.SharePoint.ConnectSP
{
    public class LocalizedWebDisplayName : WebDisplayNameAttribute
    {
        public LocalizedWebDisplayName(string resId)
        {
            DisplayNameValue = Localization.GetResourceString(resId);
        }
    }


    public class LocalizedWebDescription : WebDescriptionAttribute
    {
        public LocalizedWebDescription(string resId)
        {
            DescriptionValue = Localization.GetResourceString(resId);
        }
    }


    public class LocalizedCategory : System.ComponentModel.CategoryAttribute
    {
        public LocalizedCategory(string resId) : base(Localization.GetResourceString(resId)) { }
    }
}
