// Stand-in for SharePoint 2010's object model (not the real product): the web part base classes (WebPart, ListViewWebPart).
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>SharePoint's web part base: an ASP.NET web part whose Width and Height are strings ("" when not set).</summary>
    public partial class WebPart : System.Web.UI.WebControls.WebParts.WebPart, IAttributeAccessor
    {
        private string width = "";
        private string height = "";

        /// <summary>The width set in the tool pane or markup (e.g. "400px"), "" when not set.</summary>
        public new string Width
        {
            get { return width; }
            set { width = value ?? ""; }
        }

        /// <summary>The height set in the tool pane or markup (e.g. "300px"), "" when not set.</summary>
        public new string Height
        {
            get { return height; }
            set { height = value ?? ""; }
        }

        // Page markup such as <x:MyPart Width="400px" runat="server"/> cannot bind to the hidden Unit/string pair
        // (reflection finds both), so the parser passes them as attributes: route Width and Height here.
        void IAttributeAccessor.SetAttribute(string key, string value)
        {
            if (string.Equals(key, "Width", System.StringComparison.OrdinalIgnoreCase)) Width = value;
            else if (string.Equals(key, "Height", System.StringComparison.OrdinalIgnoreCase)) Height = value;
            else Attributes[key] = value;
        }

        string IAttributeAccessor.GetAttribute(string key)
        {
            if (string.Equals(key, "Width", System.StringComparison.OrdinalIgnoreCase)) return Width;
            if (string.Equals(key, "Height", System.StringComparison.OrdinalIgnoreCase)) return Height;
            return Attributes[key];
        }

        /// <summary>Mono's WebPart.Direction throws NotImplementedException when the part renders outside a zone.</summary>
        public override ContentDirection Direction
        {
            get { return ContentDirection.NotSet; }
            set { }
        }
    }

    /// <summary>The web part that shows a list view. Its private fields are those SharePoint 2007-era code read by reflection.</summary>
    public partial class ListViewWebPart : WebPart
    {
        private string rootFolder;
        private SPList list;
    }
}
