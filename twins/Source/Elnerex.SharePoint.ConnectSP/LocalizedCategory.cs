/*
 * Property-grid category attribute whose text comes from resources by ID.
 */
using System.ComponentModel;    

namespace Elnerex.SharePoint.ConnectSP {
    public class LocalizedCategory:CategoryAttribute {
        public  LocalizedCategory(string resId):base(Localization.GetResourceString(resId)) {}           
    }    

}
