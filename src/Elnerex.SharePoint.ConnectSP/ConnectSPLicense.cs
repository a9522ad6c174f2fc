using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Elnerex.SharePoint.ConnectSP
{
    /// <summary>
    /// The farm-wide ConnectSP licence (one persisted object of the farm) and the licensed-user lists kept in each
    /// web application's properties. No key format is known, so no key is valid: the farm runs as a trial of
    /// TRIAL_DAYS days from DateInstalled, which the ConnectSPAdmin feature records.
    /// </summary>
    public class ConnectSPLicense : SPPersistedObject
    {
        /// <summary>
        /// Child name of the licence under the farm. With a different name no stored licence is
        /// found, so GetCurrentLicense creates a new one and the trial restarts from that day.
        /// </summary>
        private const string LICENSE_NAME = "ConnectSPLicense";
        /// <summary>
        /// Web application property that holds each licensed-user list as JSON. Lists stored under
        /// another name are not read.
        /// </summary>
        private const string USERS_PROPERTY = "ConnectSPLicensedUsers";
        public const int TRIAL_DAYS = 30;

        /// <summary>
        /// Parameterless constructor used when the persisted object is loaded back from the
        /// configuration store.
        /// </summary>
        public ConnectSPLicense()
        {
        }

        private ConnectSPLicense(SPPersistedObject parent)
            : base(LICENSE_NAME, parent)
        {
            // The trial counts from the day the object is created.
            DateInstalled = DateTime.Today;
            ShowLicenseExpiry = true;
            ShowOverLimitWarnings = true;
        }

        public string LicenseKey { get; set; }
        public DateTime DateInstalled { get; set; }
        public string ContactEmail { get; set; }
        public bool ShowLicenseExpiry { get; set; }
        public bool ShowOverLimitWarnings { get; set; }
        public bool CompatibilityLevel { get; set; }

        /// <summary>The company a key is issued to; a trial names none.</summary>
        public string CompanyName
        {
            get { return String.Empty; }
        }

        /// <summary>Licences a key grants; a trial grants none (its users are recorded as they come).</summary>
        public int TotalLicenses
        {
            get { return 0; }
        }

        public DateTime DateExpires
        {
            // Day 0 plus TRIAL_DAYS is day 30. ApplyLicense tests Today > DateExpires, so day 30
            // still works and day 31 throws.
            get { return DateInstalled.Date.AddDays(TRIAL_DAYS); }
        }

        /// <summary>The farm's licence; the first call records it with today as the install date.</summary>
        public static ConnectSPLicense GetCurrentLicense()
        {
            SPFarm farm = SPFarm.Local;
            ConnectSPLicense license = farm.GetChild<ConnectSPLicense>(LICENSE_NAME);
            // A missing licence is created and saved at once, so the first call on the farm fixes
            // the install date.
            if (license == null)
            {
                license = new ConnectSPLicense(farm);
                license.Update();
            }
            return license;
        }

        /// <summary>No key format is known: an empty key is not valid and any other key cannot be verified.</summary>
        public static bool IsLicenseKeyValid(string key)
        {
            if (String.IsNullOrEmpty(key))
                return false;
            // A non-empty key throws SPException instead of returning false, so callers must catch
            // it.
            throw new SPException("The license key cannot be verified.");
        }

        /// <summary>Throws SPException with a LicenseError code once the trial has expired; before that, records the
        /// user and the web in the web application's licensed-user list.</summary>
        public static void ApplyLicense(SPUser user, SPWeb web)
        {
            ConnectSPLicense license = GetCurrentLicense();
            // The expiry check sits outside the try, so it reaches the caller whatever
            // Common.THROW_ERR says.
            if (DateTime.Today > license.DateExpires)
            {
                // Site administrators get their own error code, so callers can tell the two cases
                // apart.
                LicenseError error = user.IsSiteAdmin ? LicenseError.ExpiredAdminUser : LicenseError.Expired;
                throw new SPException(LogMessages.LIC_EXPIRED, (int)error);
            }

            SPWebApplication webApp = web.Site.WebApplication;
            // Lower-casing makes the login a case-insensitive key, so two casings of one login
            // share one entry.
            string login = user.LoginName.ToLower();
            try
            {
                // Read-modify-write of the whole list. The write at the end replaces the property
                // and updates the web application on every call.
                Dictionary<string, User> users = ReadUsers(webApp);
                User licensed;
                if (users.TryGetValue(login, out licensed))
                {
                    string now = Common.ConvertToFullDateTimeString(DateTime.Now);
                    licensed.LastAccessed = now;
                    // A user stored without a Sites map gets one here before the site is added.
                    if (licensed.Sites == null)
                        licensed.Sites = new Dictionary<string, Site>();
                    Site site;
                    if (licensed.Sites.TryGetValue(web.Url, out site))
                        site.LastAccessed = now;
                    else
                        licensed.Sites.Add(web.Url, new Site(web.Url));
                }
                else
                {
                    users.Add(login, new User(login, web.Url));
                }
                SetLicensedUsers(webApp, users);
            }
            catch (Exception ex)
            {
                // Failures while recording are traced and swallowed unless Common.THROW_ERR is
                // set, so the user still gets in.
                Trace.WriteTrace(String.Format(LogMessages.LIC_ADD_USR_FAILED, login, webApp.Name, ex.Message));
                if (Common.THROW_ERR)
                    throw;
            }
        }

        /// <summary>The display flags: show expiry messages, show over-limit warnings, compatibility level.</summary>
        public static void GetFlags(out bool showLicenseExpiry, out bool showOverLimitWarnings, out bool compatibilityLevel)
        {
            // These defaults stand when the licence cannot be read: expiry and over-limit messages
            // shown, compatibility level off.
            showLicenseExpiry = true;
            showOverLimitWarnings = true;
            compatibilityLevel = false;
            try
            {
                ConnectSPLicense license = GetCurrentLicense();
                showLicenseExpiry = license.ShowLicenseExpiry;
                showOverLimitWarnings = license.ShowOverLimitWarnings;
                compatibilityLevel = license.CompatibilityLevel;
            }
            catch (Exception ex)
            {
                Trace.WriteTrace("ConnectSPLicense.GetFlags", ex);
            }
        }

        /// <summary>The licensed users of Central Administration and of every content web application, merged.</summary>
        public static Dictionary<string, User> GetAllUsers()
        {
            var all = new Dictionary<string, User>();
            var webApps = new List<SPWebApplication>();
            // Central Administration is read first, so its entry becomes the merged object when a
            // login appears in several lists.
            if (SPAdministrationWebApplication.Local != null)
                webApps.Add(SPAdministrationWebApplication.Local);
            webApps.AddRange(SPWebService.ContentService.WebApplications);
            foreach (SPWebApplication webApp in webApps)
            {
                foreach (KeyValuePair<string, User> entry in ReadUsers(webApp))
                {
                    User known;
                    if (!all.TryGetValue(entry.Key, out known))
                    {
                        all.Add(entry.Key, entry.Value);
                        continue;
                    }
                    // Merge rules per login: locked anywhere means locked, and the later
                    // LastAccessed wins. Dates are compared after parsing, and unreadable values
                    // lose.
                    known.IsLocked = known.IsLocked || entry.Value.IsLocked;
                    if (ToDate(entry.Value.LastAccessed) > ToDate(known.LastAccessed))
                        known.LastAccessed = entry.Value.LastAccessed;
                    // A missing Sites map counts as empty. For each site, the entry with the later
                    // access is kept.
                    foreach (KeyValuePair<string, Site> site in entry.Value.Sites ?? new Dictionary<string, Site>())
                    {
                        Site knownSite;
                        if (!known.Sites.TryGetValue(site.Key, out knownSite))
                            known.Sites.Add(site.Key, site.Value);
                        else if (ToDate(site.Value.LastAccessed) > ToDate(knownSite.LastAccessed))
                            knownSite.LastAccessed = site.Value.LastAccessed;
                    }
                }
            }
            return all;
        }

        /// <summary>Login and last access of every licensed user (DateTime.MinValue: never).</summary>
        public static Dictionary<string, DateTime> GetAllLicensedUsers()
        {
            return GetAllUsers().ToDictionary(u => u.Key, u => ToDate(u.Value.LastAccessed));
        }

        /// <summary>Writes the licensed-user list into the web application's properties.</summary>
        public static void SetLicensedUsers(SPWebApplication webApp, Dictionary<string, User> users)
        {
            // Replaces the whole stored list. Update persists the web application's properties.
            webApp.Properties[USERS_PROPERTY] = new JavaScriptSerializer().Serialize(users);
            webApp.Update();
        }

        private static Dictionary<string, User> ReadUsers(SPWebApplication webApp)
        {
            string serialized = webApp.Properties[USERS_PROPERTY] as string;
            // A missing, non-string or empty property, or JSON that deserializes to null, all give
            // an empty list.
            if (String.IsNullOrEmpty(serialized))
                return new Dictionary<string, User>();
            return User.DeSerialize(serialized) ?? new Dictionary<string, User>();
        }

        private static DateTime ToDate(string value)
        {
            DateTime date;
            // Parsed with the invariant culture. Anything unparsable becomes DateTime.MinValue,
            // which loses every later-than comparison.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : DateTime.MinValue;
        }
    }
}
