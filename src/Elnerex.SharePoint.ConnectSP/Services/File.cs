/*
 * Provides per-call service operations that check in, lock and unlock one SharePoint file given by
 * its full URL. Each operation opens the site collection and web from that same URL and turns on
 * AllowUnsafeUpdates only while it works, setting it back to false in a finally block. Any
 * exception is turned into a false return, so callers get a bool and never a fault. A true result
 * means the file is now in the wanted state, whether or not this call had to change anything.
 */
using System;
using Microsoft.SharePoint;
using System.Web.Script.Services;
using System.ServiceModel;
using Microsoft.SharePoint.Administration;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.IO;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class File : IFile
    {
        /// <summary>
        /// Only a checkout of type Online is checked in; an offline checkout, or no checkout at
        /// all, is left alone and the method still returns true.
        /// </summary>
        public bool CheckIn(string url, string comment)
        {
            try
            {
                // SPSite built from the file URL finds the site collection holding it, and
                // OpenWeb() with no arguments opens the web that URL falls in, so GetFile can take
                // the same full URL.
                using (SPSite sSite = new SPSite(url))
                {
                    using (SPWeb sWeb = sSite.OpenWeb())
                    {
                        try
                        {
                            // Writes during this request need this flag; finally resets it to
                            // false no matter what it was before.
                            sWeb.AllowUnsafeUpdates = true;
                            SPFile sFile = sWeb.GetFile(url);

                            // Check for file checked out online
                            if (sFile.CheckOutType == SPFile.SPCheckOutType.Online)
                            {
                                // CheckIn the MindMap
                                sFile.CheckIn(comment);
                            }

                            return true;
                        }
                        finally
                        {
                            sWeb.AllowUnsafeUpdates = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Releases whatever lock the file holds, using the file's own LockId, so it does not
        /// matter who took the lock or with what id; a file with no lock gives true with no change.
        /// </summary>
        public bool Unlock(string url)
        {
            try
            {
                using (SPSite sSite = new SPSite(url))
                {
                    using (SPWeb sWeb = sSite.OpenWeb())
                    {
                        try
                        {
                            sWeb.AllowUnsafeUpdates = true;
                            SPFile sFile = sWeb.GetFile(url);

                            // Check for file in Lock State
                            if (!string.IsNullOrEmpty(sFile.LockId))
                            {
                                // Release lock
                                sFile.ReleaseLock(sFile.LockId);
                                // Update saves the released lock to the content database.
                                sFile.Update();
                            }

                            return true;
                        }
                        catch (Exception)
                        {
                            return false;
                        }
                        finally
                        {
                            sWeb.AllowUnsafeUpdates = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Lock(string url)
        {
            try
            {
                using (SPSite sSite = new SPSite(url))
                {
                    using (SPWeb sWeb = sSite.OpenWeb())
                    {
                        try
                        {
                            sWeb.AllowUnsafeUpdates = true;
                            SPFile sFile = sWeb.GetFile(url);

                            // An existing lock, held by anyone, is kept as it is and still
                            // reported as true; only an unlocked file gets the new lock.
                            if (string.IsNullOrEmpty(sFile.LockId))
                            {
                                // The timeout is Now plus one hour minus a second reading of Now,
                                // so it comes to about one hour, a few ticks short; an exclusive
                                // lock named "MapEditLock" is taken.
                                sFile.Lock(SPFile.SPLockType.Exclusive, "MapEditLock", DateTime.Now.AddHours(1).Subtract(DateTime.Now));
                                sFile.Update();
                            }

                            return true;
                        }
                        catch (Exception)
                        {
                            return false;
                        }
                        finally
                        {
                            sWeb.AllowUnsafeUpdates = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
