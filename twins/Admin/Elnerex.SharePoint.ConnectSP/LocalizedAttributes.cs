/*
 * Web part attributes whose display name, description or category text is looked up by resource id
 * when each attribute is constructed.
 */
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.ComponentModel;


namespace Elnerex.SharePoint.ConnectSP {
	public class LocalizedWebDisplayName : WebDisplayNameAttribute {
		public LocalizedWebDisplayName(string resId) {
			base.DisplayNameValue = Localization.GetResourceString(resId);
		}
	}

	public class LocalizedWebDescription : WebDescriptionAttribute {
		public LocalizedWebDescription(string resId) {
			base.DescriptionValue = Localization.GetResourceString(resId);
		}
	}

	public class LocalizedCategory : CategoryAttribute {
		/// <summary>
		/// The localized text is passed straight to CategoryAttribute's constructor.
		/// </summary>
		public LocalizedCategory(string resId) : base(Localization.GetResourceString(resId)) {}
	}

}
