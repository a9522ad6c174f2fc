/*
 * Three attributes for web part properties that look up a resource id through
 * Localization.GetResourceString when constructed, and supply the found text as the property's
 * display name, description or category.
 */
using System.ComponentModel;
using System.Web.UI;

namespace Elnerex.SharePoint.ConnectSP
{
    public class LocalizedWebDisplayName : System.Web.UI.WebControls.WebParts.WebDisplayNameAttribute
    {
        public LocalizedWebDisplayName(string resId)
        {
            this.DisplayNameValue = Localization.GetResourceString(resId);
        }
    }

    public class LocalizedWebDescription : System.Web.UI.WebControls.WebParts.WebDescriptionAttribute
    {
        public LocalizedWebDescription(string resId)
        {
            this.DescriptionValue = Localization.GetResourceString(resId);
        }
    }

    public class LocalizedCategory : CategoryAttribute
    {
        /// <summary>
        /// The base category receives the text already looked up, not the resource id.
        /// </summary>
        public LocalizedCategory(string resId)
            : base(Localization.GetResourceString(resId))
        {
        }
    }
}
