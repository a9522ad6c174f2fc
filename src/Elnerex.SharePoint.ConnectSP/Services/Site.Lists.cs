/*
 * Turns a list into a list entry of a category: its first items, each with a link and its non-null
 * field values as strings keyed by internal name.
 */
using Microsoft.SharePoint;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    public partial class Site
    {
        /// <summary>
        /// Adds the list with its items to the category, under the key "WebId_ListId".
        /// </summary>
        private void LoadListItemDataFromList(SPList List, listcategory _listcategory, string _Category)
        {
            string key = List.ParentWeb.ID.ToString() + "_" + List.ID.ToString();
            // A list already in the category is skipped, so repeated calls add nothing.
            if (_listcategory.lists.ContainsKey(key))
                return;

            list _list = new list();
            _list.id = List.ID.ToString();
            _list.name = List.Title;
            _list.sitename = List.ParentWeb.Title;
            _list.items = new List<item>();

            SPQuery query = new SPQuery();
            // Only the first 500 items the query returns are loaded.
            query.RowLimit = 500;
            foreach (SPListItem listItem in List.GetItems(query))
            {
                item _item = new item();
                _item.id = listItem.ID;
                _item.title = string.IsNullOrEmpty(listItem.Title) ? listItem.Name : listItem.Title;
                _item.itemUrl = listItem.Url;
                // Documents link to the file itself; list items, and library entries without a
                // file, link to the list's display form with their ID.
                _item.url = List.BaseType == SPBaseType.DocumentLibrary && listItem.File != null
                    ? List.ParentWeb.Url + "/" + listItem.File.Url
                    : List.ParentWeb.Url + "/" + List.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" + listItem.ID;

                Hashtable htContents = new Hashtable();
                foreach (SPField field in listItem.Fields)
                {
                    object value = listItem[field.InternalName];
                    // Only the first value for each internal name is kept, so a repeated name does
                    // not make Add throw.
                    if (value != null && !htContents.ContainsKey(field.InternalName))
                        htContents.Add(field.InternalName, value.ToString());
                }
                // This is set after the field loop, so it replaces any field of that name; it
                // holds the web title and list title joined by a backslash.
                htContents["mj_suffix"] = List.ParentWeb.Title + "\\" + List.Title;
                _item.contents = htContents;
                _list.items.Add(_item);
            }

            _listcategory.lists.Add(key, _list);
        }
    }
}
