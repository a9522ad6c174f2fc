/*
 * Adds and removes web.config entries for a web application when a feature scoped to it is
 * activated, deactivated or uninstalled. The static Modifications array describes HTTP handlers
 * for .mmap and .xmmap files, three .ashx handlers and one HTTP module, all tagged with the same
 * owner string. Activation adds them to the web application's modification collection, persists
 * that with Update and then asks the web service to apply the changes to web.config files.
 * Deactivation and uninstall find entries by owner and remove them the same way.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Elnerex.SharePoint.ConnectSP {

	class ConnectSPDefaultAction: Microsoft.SharePoint.SPFeatureReceiver {

		/// <summary>
		/// Owner tag stamped on every entry below. Removal matches on this exact string, so entries
		/// carrying any other owner are left in place.
		/// </summary>
		private const String WebConfigModificationOwner = "Elnerex.SharePoint.ConnectSP";
		
		/// <summary>
		/// Each Name is an XPath, relative to Path, that identifies the node; EnsureChildNode adds
		/// Value only when no node matches Name. The .mmap and .xmmap handlers answer GET only,
		/// while the .ashx handlers accept any verb.
		/// </summary>
		private static readonly SPWebConfigModification[] Modifications = new[]
         {
			new SPWebConfigModification{
             		Owner = WebConfigModificationOwner,
             		Name = "add[@path='*.mmap']",
             		Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
             		Path = "configuration/system.web/httpHandlers",
             		Sequence = 0,
             		Value =
             			"<add path='*.mmap' verb='GET' type='Elnerex.SharePoint.ConnectSP.MmapHandler, Elnerex.SharePoint.2007, Version=1.0.0.0, Culture=neutral, PublicKeyToken=6346446dbb20e6e3' />"
             	},			    
			new SPWebConfigModification{
				Owner = WebConfigModificationOwner,
				Name = "add[@path='*.xmmap']",
				Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
				Path = "configuration/system.web/httpHandlers",
				Sequence = 1,
				Value =
					"<add path='*.xmmap' verb='GET' type='Elnerex.SharePoint.ConnectSP.MmapHandler, Elnerex.SharePoint.2007, Version=1.0.0.0, Culture=neutral, PublicKeyToken=6346446dbb20e6e3' />"
			},
			new SPWebConfigModification{
					Owner = WebConfigModificationOwner,
					Name = "add[@path='GetChildSiteUrls.ashx']",
					Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
					Path = "configuration/system.web/httpHandlers",
					Sequence = 0,
					Value =
						"<add verb='*' path='GetChildSiteUrls.ashx' type='Elnerex.SharePoint.ConnectSP.GetChildSiteUrls, Elnerex.SharePoint.ConnectSP, Version=1.0.0.0, Culture=neutral, PublicKeyToken=6346446dbb20e6e3' validate='false' />"
				},
			new SPWebConfigModification{
					Owner = WebConfigModificationOwner,
					Name = "add[@path='GetTasks.ashx']",
					Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
					Path = "configuration/system.web/httpHandlers",
					Sequence = 0,
					Value =
						"<add verb='*' path='GetTasks.ashx' type='Elnerex.SharePoint.ConnectSP.GetTasks, Elnerex.SharePoint.ConnectSP, Version=1.0.0.0, Culture=neutral, PublicKeyToken=6346446dbb20e6e3' validate='false' />"
				},
			new SPWebConfigModification{
					Owner = WebConfigModificationOwner,
					Name = "add[@path='GetTaskLibName.ashx']",
					Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
					Path = "configuration/system.web/httpHandlers",
					Sequence = 0,
					Value =
						"<add verb='*' path='GetTaskLibName.ashx' type='Elnerex.SharePoint.ConnectSP.GetTaskLibName, Elnerex.SharePoint.ConnectSP, Version=1.0.0.0, Culture=neutral, PublicKeyToken=6346446dbb20e6e3' validate='false' />"
				},
				new SPWebConfigModification
         			{
         				Owner = WebConfigModificationOwner,
         				Name = "add[@name='Q-Elnerex.SharePoint.ConnectSP.WcfVirtualPathProvider']",
         				Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
         				Path = "configuration/system.web/httpModules",
         				Sequence = 0,
         				Value =
         					"<add name='Q-Elnerex.SharePoint.ConnectSP.WcfVirtualPathProvider' " +
         					"type='Elnerex.SharePoint.ConnectSP.WcfVirtualPathProvider.WCFPatchupModule," +
         					"Elnerex.SharePoint.WcfVirtualPathProvider, Version=1.0.0.0, Culture=neutral," +
         					"PublicKeyToken=d32983e738debc0e' />"
         			}
		};

		/// <summary>
		/// Entries are first saved on the web application and then applied. Update alone stores
		/// them in configuration but does not write them into web.config.
		/// </summary>
		public override void FeatureActivated(SPFeatureReceiverProperties properties) {
			SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
			if (webApp != null) {
				AddWebConfigModifications(webApp, Modifications);
			}
			try {
				webApp.WebService.ApplyWebConfigModifications();
			} catch {
				throw;
			}
		}

		public override void FeatureDeactivating(SPFeatureReceiverProperties properties) {
			SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
			if (webApp != null) {
				RemoveWebConfigModificationsByOwner(webApp, WebConfigModificationOwner);
			}
		}

		public override void FeatureInstalled(SPFeatureReceiverProperties properties) {
		}


		public override void FeatureUninstalling(SPFeatureReceiverProperties properties) {
			// Feature is checked for null before Parent is read. A parent that is not a web
			// application leaves nothing to remove.
			SPWebApplication webApp = properties.Feature != null ? properties.Feature.Parent as SPWebApplication : null;
			if (webApp != null) {
				RemoveWebConfigModificationsByOwner(webApp, WebConfigModificationOwner);
			}
		}

		private void AddWebConfigModifications(SPWebApplication webApp, IEnumerable<SPWebConfigModification> modifications) {
			// Adding to the collection only stages each entry; the single Update afterwards
			// persists all of them together.
			foreach (SPWebConfigModification modification in modifications) {
				webApp.WebConfigModifications.Add(modification);
			}
			webApp.Update();
		}

		private void RemoveWebConfigModificationsByOwner(SPWebApplication webApp, string owner) {
			var existingMods = webApp.WebConfigModifications;
			var listOfModsToRemove = new Collection<SPWebConfigModification>();
			// Matches are gathered first and removed in a second loop. Removing inside this index
			// loop, with count fixed at the start, would shift positions and skip entries.
			for (int i = 0, count = existingMods.Count; i < count; i++) {
				SPWebConfigModification existingMod = existingMods[i];
				if (existingMod.Owner == owner) {
					listOfModsToRemove.Add(existingMod);
				}
			}

			// When no entry carries the owner, nothing is saved or reapplied.
			if (listOfModsToRemove.Count > 0) {
				foreach (SPWebConfigModification existingMod in listOfModsToRemove) {
					webApp.WebConfigModifications.Remove(existingMod);
				}
				webApp.Update();
				// Applying after Update makes the removed entries disappear from the web.config
				// files as well as from the stored collection.
				webApp.WebService.ApplyWebConfigModifications();
			}
		}
	}
}
