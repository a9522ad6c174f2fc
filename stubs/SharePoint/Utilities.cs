// Stand-in for SharePoint 2010's object model (not the real product): Microsoft.SharePoint.Utilities (paths into the host's SharePoint root, resources, principals, mail, encoding).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Utilities
{
    public enum SPRedirectFlags
    {
        Default = 0, CheckUrl = 1, Trusted = 2, RelativeToLayoutsPage = 4, UseSource = 8,
        RelativeToLocalizedLayoutsPage = 16, DoNotEncodeUrl = 32, DoNotEndResponse = 64, Static = 128,
    }

    [Flags]
    public enum SPPrincipalSource { None = 0, UserInfoList = 1, Windows = 2, MembershipProvider = 4, RoleProvider = 8, All = 15 }

    public sealed partial class SPPrincipalInfo
    {
        internal SPPrincipalInfo(PrincipalData p)
        {
            LoginName = p.Login; DisplayName = p.Name; Email = p.Email; PrincipalId = p.Id; PrincipalType = p.Type;
        }
        public string LoginName { get; private set; }
        public string DisplayName { get; private set; }
        public string Email { get; private set; }
        public int PrincipalId { get; private set; }
        public SPPrincipalType PrincipalType { get; private set; }
        /// <summary>
        /// Department and JobTitle are fixed empty strings in this stub. SharePoint reports the
        /// values it knows for the principal.
        /// </summary>
        public string Department { get { return ""; } }
        public string JobTitle { get { return ""; } }
    }

    public static partial class SPUtility
    {
        /// <summary>Stand-in setting: the SharePoint root ("14 hive") folder; the host sets it.</summary>
        public static string SetupRoot { get; set; }

        /// <summary>Stand-in setting: folder where SendEmail drops each mail as a .eml file; null = no mail.</summary>
        public static string OutboxFolder { get; set; }

        public static string ContextLayoutsFolder { get { return "_layouts"; } }

        public static string GetGenericSetupPath(string strSubdir)
        {
            string root = SetupRoot ?? "";
            return string.IsNullOrEmpty(strSubdir) ? root : Path.Combine(root, strSubdir.Replace('\\', '/').Trim('/'));
        }

        public static string GetCurrentGenericSetupPath(string strSubdir) { return GetGenericSetupPath(strSubdir); }

        /// <summary>"$Resources:Key" (or "$Resources:file,Key") from SetupRoot/Resources/&lt;file&gt;[.&lt;culture&gt;].resx; the input when not found.</summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            if (string.IsNullOrEmpty(source) || !source.StartsWith("$Resources:", StringComparison.OrdinalIgnoreCase)) return source;
            string key = source.Substring("$Resources:".Length).TrimEnd(';');
            string file = defaultResourceFile;
            int comma = key.IndexOf(',');
            if (comma >= 0) { file = key.Substring(0, comma).Trim(); key = key.Substring(comma + 1).Trim(); }
            if (string.IsNullOrEmpty(file)) return source;
            string culture = "";
            try { culture = new CultureInfo((int)language).Name; } catch (CultureNotFoundException) { }
            var names = new List<string>();
            if (culture.Length > 0) { names.Add(file + "." + culture); if (culture.Contains("-")) names.Add(file + "." + culture.Split('-')[0]); }
            names.Add(file);
            foreach (var n in names)
            {
                var table = Resx(Path.Combine(GetGenericSetupPath("Resources"), n + ".resx"));
                string v;
                if (table != null && table.TryGetValue(key, out v)) return v;
            }
            return source;
        }

        private static readonly Dictionary<string, Dictionary<string, string>> resxCache = new Dictionary<string, Dictionary<string, string>>();

        private static Dictionary<string, string> Resx(string path)
        {
            lock (resxCache)
            {
                Dictionary<string, string> t;
                if (resxCache.TryGetValue(path, out t)) return t;
                if (File.Exists(path))
                {
                    t = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var d in XDocument.Load(path).Root.Elements("data"))
                    {
                        var name = (string)d.Attribute("name");
                        if (name != null) t[name] = (string)d.Element("value") ?? "";
                    }
                }
                resxCache[path] = t;
                return t;
            }
        }

        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            return Redirect(url, flags, context, null);
        }

        /// <summary>
        /// Only DoNotEndResponse has an effect in this stub. Flags such as RelativeToLayoutsPage or
        /// UseSource leave the target url unchanged, whereas SharePoint uses them to build the
        /// redirect url.
        /// </summary>
        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context, string queryString)
        {
            string target = string.IsNullOrEmpty(queryString) ? url : url + (url.Contains("?") ? "&" : "?") + queryString;
            context.Response.Redirect(target, (flags & SPRedirectFlags.DoNotEndResponse) == 0);
            return true;
        }

        /// <summary>
        /// This stub ignores the web. The group and its members are looked up among all principals
        /// of SPFarm.Local rather than those of the site.
        /// </summary>
        public static SPPrincipalInfo[] GetPrincipalsInGroup(SPWeb web, string input, int maxCount, out bool reachedMaxCount)
        {
            var g = SPFarm.Local.FindPrincipal(input);
            var members = g == null || g.IsUser ? new List<PrincipalData>()
                : g.Members.Select(m => SPFarm.Local.FindPrincipal(m)).Where(p => p != null).ToList();
            reachedMaxCount = maxCount > 0 && members.Count > maxCount;
            if (reachedMaxCount) members = members.Take(maxCount).ToList();
            return members.Select(p => new SPPrincipalInfo(p)).ToArray();
        }

        /// <summary>Finds a user or group by login, display name or e-mail; null when none.</summary>
        public static SPPrincipalInfo ResolvePrincipal(SPWeb web, string input, SPPrincipalType scopes, SPPrincipalSource sources, SPUserCollection usersContainer, bool inputIsEmailOnly)
        {
            // This stub ignores web, sources and usersContainer. Every farm principal whose type
            // matches scopes is a candidate, whereas SharePoint searches only the principal
            // sources requested.
            if (string.IsNullOrEmpty(input)) return null;
            string s = Model.NormLogin(input);
            var candidates = SPFarm.Local.Principals.Where(p => (p.Type & scopes) != 0).ToList();
            var hit = inputIsEmailOnly
                ? candidates.FirstOrDefault(p => string.Equals(p.Email, s, StringComparison.OrdinalIgnoreCase))
                : candidates.FirstOrDefault(p => string.Equals(p.Login, s, StringComparison.OrdinalIgnoreCase))
                  ?? candidates.FirstOrDefault(p => string.Equals(p.Name, s, StringComparison.OrdinalIgnoreCase))
                  ?? candidates.FirstOrDefault(p => !string.IsNullOrEmpty(p.Email) && string.Equals(p.Email, s, StringComparison.OrdinalIgnoreCase));
            return hit == null ? null : new SPPrincipalInfo(hit);
        }

        /// <summary>Writes the mail as a .eml file into OutboxFolder; false when no outbox is set.</summary>
        public static bool SendEmail(SPWeb web, bool fAppendHtmlTag, bool fHtmlEncode, string to, string subject, string htmlBody)
        {
            if (string.IsNullOrEmpty(OutboxFolder)) return false;
            Directory.CreateDirectory(OutboxFolder);
            string body = fHtmlEncode ? HttpUtility.HtmlEncode(htmlBody) : htmlBody;
            if (fAppendHtmlTag) body = "<html><body>" + body + "</body></html>";
            var sb = new StringBuilder();
            sb.Append("To: ").Append(to).Append("\r\n");
            sb.Append("Subject: ").Append(subject).Append("\r\n");
            sb.Append("Date: ").Append(DateTime.Now.ToString("r", CultureInfo.InvariantCulture)).Append("\r\n");
            sb.Append("Content-Type: text/html; charset=utf-8\r\n\r\n").Append(body);
            string name = "mail-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".eml";
            File.WriteAllText(Path.Combine(OutboxFolder, name), sb.ToString(), Encoding.UTF8);
            return true;
        }
    }

    public static partial class SPEncode
    {
        public static string HtmlEncode(string stringToEncode) { return HttpUtility.HtmlEncode(stringToEncode); }
        public static string HtmlDecode(string stringToDecode) { return HttpUtility.HtmlDecode(stringToDecode); }
        public static string UrlEncode(string urlToEncode) { return urlToEncode == null ? null : Uri.EscapeDataString(urlToEncode); }
        public static string UrlDecodeAsUrl(string urlToDecode) { return urlToDecode == null ? null : Uri.UnescapeDataString(urlToDecode); }
        public static string UrlEncodeAsUrl(string urlToEncode) { return urlToEncode == null ? null : Uri.EscapeUriString(urlToEncode); }
        public static string ScriptEncode(string scriptToEncode) { return SPHttpUtility.EcmaScriptStringLiteralEncode(scriptToEncode); }
    }

    public static partial class SPHttpUtility
    {
        public static string HtmlEncode(string value) { return HttpUtility.HtmlEncode(value); }
        public static string HtmlDecode(string value) { return HttpUtility.HtmlDecode(value); }
        public static string UrlKeyValueEncode(string keyOrValueToEncode) { return keyOrValueToEncode == null ? null : Uri.EscapeDataString(keyOrValueToEncode); }
        /// <summary>
        /// This stub ignores allowHashParameter; the url is escaped the same way whatever its
        /// value.
        /// </summary>
        public static string UrlPathEncode(string urlToEncode, bool allowHashParameter) { return urlToEncode == null ? null : Uri.EscapeUriString(urlToEncode); }

        /// <summary>Escapes a string for use inside a JavaScript string literal.</summary>
        public static string EcmaScriptStringLiteralEncode(string scriptLiteralToEncode)
        {
            if (scriptLiteralToEncode == null) return null;
            var sb = new StringBuilder();
            foreach (char c in scriptLiteralToEncode)
            {
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == ',' || c == '_' || c == '-' || c == ':' || c == '/') sb.Append(c);
                else sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
    }

    public static partial class SPUrlUtility
    {
        public static string CombineUrl(string baseUrlPath, string additionalNodes)
        {
            if (string.IsNullOrEmpty(baseUrlPath)) return additionalNodes;
            if (string.IsNullOrEmpty(additionalNodes)) return baseUrlPath;
            return baseUrlPath.TrimEnd('/') + "/" + additionalNodes.TrimStart('/');
        }

        public static bool IsUrlFull(string url) { return Model.IsAbsolute(url); }
        public static bool IsUrlRelative(string url) { return !string.IsNullOrEmpty(url) && !Model.IsAbsolute(url) && !url.StartsWith("/"); }
    }
}
