/*
 * Feature receiver scoped to a web application that manages web.config entries. It registers five
 * HTTP handlers (the .mmap and .xmmap extensions plus three .ashx endpoints) and one HTTP module,
 * all tagged with a single owner string. Activation adds the static list to the application, saves
 * it with Update and asks the farm web service to apply pending modifications. Deactivation and
 * uninstall remove every modification carrying that owner, then save and apply again. Removal
 * matches by owner rather than by individual entry, so the owner string is what ties adding and
 * removing together.
 */
using System;
using Microsoft.SharePoint.Administration;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Collections.ObjectModel;

namespace Elnerex.SharePoint.ConnectSP
{
    class ConnectSPDefaultAction : SPFeatureReceiver
    {

        /// <summary>
        /// Removal looks entries up only by this value. Entries stored under any other owner string
        /// are never removed by this receiver.
        /// </summary>
        private const string WebConfigModificationOwner = "Elnerex.SharePoint.ConnectSP";
        /// <summary>
        /// For EnsureChildNode, each Name is an XPath relative to Path that locates an existing
        /// node. It must match the attributes written in Value, or the node cannot be found and
        /// another copy is added. The .mmap and .xmmap entries both map GET requests to
        /// MmapHandler.
        /// </summary>
        private static readonly SPWebConfigModification[] Modifications = 
        {
            new SPWebConfigModification 
                { 
                    Owner = WebConfigModificationOwner, 
                    Name = "add[@path='*.mmap']",
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    Path = "configuration/system.web/httpHandlers", //existing node
                    Sequence = 0,
                    Value = "<add path='*.mmap' verb='GET' type='Elnerex.SharePoint.ConnectSP.MmapHandler, Elnerex.SharePoint.ConnectSP.2007, Version=1.0.0.0, Culture=neutral, PublicKeyToken=6346446dbb20e6e3' />"
                },
            new SPWebConfigModification 
                { 
                    Owner = WebConfigModificationOwner, 
                    Name = "add[@path='*.xmmap']",
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    Path = "configuration/system.web/httpHandlers", //existing node
                    Sequence = 1,
                    Value = "<add path='*.xmmap' verb='GET' type='Elnerex.SharePoint.ConnectSP.MmapHandler, Elnerex.SharePoint.ConnectSP.2007, Version=1.0.0.0, Culture=neutral, PublicKeyToken=6346446dbb20e6e3' />" 
                    
                },
            new SPWebConfigModification 
                { 
                    Owner = WebConfigModificationOwner, 
                    Name = "add[@path='GetChildSiteUrls.ashx']",
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    Path = "configuration/system.web/httpHandlers", 
                    Sequence = 0,
                    Value = "<add verb='*' path='GetChildSiteUrls.ashx' type='Elnerex.SharePoint.ConnectSP.GetChildSiteUrls, Elnerex.SharePoint.ConnectSP, Version=1.0.0.0, Culture=neutral, PublicKeyToken=6346446dbb20e6e3' validate='false' />"
                },
            new SPWebConfigModification 
                { 
                    Owner = WebConfigModificationOwner, 
                    Name = "add[@path='GetTasks.ashx']",
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    Path = "configuration/system.web/httpHandlers", 
                    Sequence = 0,
                    Value = "<add verb='*' path='GetTasks.ashx' type='Elnerex.SharePoint.ConnectSP.GetTasks, Elnerex.SharePoint.ConnectSP, Version=1.0.0.0, Culture=neutral, PublicKeyToken=6346446dbb20e6e3' validate='false' />"
                   },
            new SPWebConfigModification 
                { 
                    Owner = WebConfigModificationOwner, 
                    Name = "add[@path='GetTaskLibName.ashx']",
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    Path = "configuration/system.web/httpHandlers", 
                    Sequence = 0,
                    Value = "<add verb='*' path='GetTaskLibName.ashx' type='Elnerex.SharePoint.ConnectSP.GetTaskLibName, Elnerex.SharePoint.ConnectSP, Version=1.0.0.0, Culture=neutral, PublicKeyToken=6346446dbb20e6e3' validate='false' />"
                },
            new SPWebConfigModification 
                { 
                    Owner = WebConfigModificationOwner, 
                    Name = "add[@name='Q-Elnerex.SharePoint.ConnectSP.WcfVirtualPathProvider']",
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    Path = "configuration/system.web/httpModules", 
                    Sequence = 0,
                    Value = "<add name='Q-Elnerex.SharePoint.ConnectSP.WcfVirtualPathProvider' type='Elnerex.SharePoint.ConnectSP.WcfVirtualPathProvider.WCFPatchupModule,Elnerex.SharePoint.ConnectSP.WcfVirtualPathProvider, Version=1.0.0.0, Culture=neutral,PublicKeyToken=d32983e738debc0e' />"
                }
        };
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
            if (webApp != null)
            {
                // A parent that is not a web application adds nothing here.
                AddWebConfigModifications(webApp, Modifications);
            }

            //this may fail if another web application in the farm is changing its web.config
            try
            {
                // Applying pushes all pending modifications to the web.config files. Update has
                // already stored the entries, so a failure here is swallowed and the stored
                // entries remain in place.
                webApp.WebService.ApplyWebConfigModifications();
            }
            catch { };

        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // Remove any items that were installed during activation of this feature
            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
            if (webApp != null)
            {
                RemoveWebConfigModificationsByOwner(webApp, WebConfigModificationOwner);

            }
        }

        /// <summary>
        /// Every entry is added to the in-memory collection first, and a single Update call
        /// persists them all together.
        /// </summary>
        private void AddWebConfigModifications(SPWebApplication webApp, IEnumerable<SPWebConfigModification> modifications)
        {
            // Add the entries to the SPWebApplication.WebConfigModifications collection
            foreach (SPWebConfigModification modification in modifications)
            {
                webApp.WebConfigModifications.Add(modification);
            }
            // Call update to commit the change to the configuration database.
            webApp.Update();
        }

        /// <summary>
        /// Matching entries are collected first and removed in a second pass, because removing from
        /// the live collection while indexing through it would shift the positions. Reading the
        /// count once before the loop works because nothing is removed inside that loop.
        /// </summary>
        private void RemoveWebConfigModificationsByOwner(SPWebApplication webApp, string owner)
        {
            // Iterate over the collection of modifications and identify entries to remove
            Collection<SPWebConfigModification> currentCollection = webApp.WebConfigModifications;
            Collection<SPWebConfigModification> configsToDelete = new Collection<SPWebConfigModification>();
            int count = currentCollection.Count;
            for (int i = 0; i < count; i++)
            {
                SPWebConfigModification modification = currentCollection[i];
                if (modification.Owner == owner)
                {
                    configsToDelete.Add(modification);
                }
            }
            // Iterate over the items to remove and remove them from the original collection
            if (configsToDelete.Count > 0)
            {
                foreach (SPWebConfigModification modification in configsToDelete)
                {
                    webApp.WebConfigModifications.Remove(modification);
                }

                // Commit the modifications and push out to all servers in the farm.

                webApp.Update();
                webApp.WebService.ApplyWebConfigModifications();
            }
        }


        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            // Feature is checked for null before Parent is read, so uninstalling with no feature
            // attached skips removal.
            SPWebApplication webApp = properties.Feature != null ? properties.Feature.Parent as SPWebApplication : null;
            if (webApp != null)
            {
                RemoveWebConfigModificationsByOwner(webApp, WebConfigModificationOwner);

            }
        }
    }
}
