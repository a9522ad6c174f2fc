// Stand-in for SharePoint 2010's object model (not the real product): SPQuery and the evaluation of the CAML subset the project builds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public sealed partial class SPQuery
    {
        public SPQuery() { }
        public string Query { get; set; }
        public string ViewAttributes { get; set; }
        public string ViewFields { get; set; }
        public uint RowLimit { get; set; }
        public SPFolder Folder { get; set; }
        public SPQueryThrottleOption QueryThrottleMode { get; set; }
        public bool IncludeMandatoryColumns { get; set; }
        /// <summary>
        /// Caml.Run never reads ViewFields, IncludeMandatoryColumns, QueryThrottleMode or
        /// ExpandRecurrence. Every returned item therefore keeps all its values and recurring
        /// events are not expanded, whereas SharePoint limits the returned fields to ViewFields and
        /// can expand recurrences.
        /// </summary>
        public bool ExpandRecurrence { get; set; }
    }

    /// <summary>Cross-list query; never filled by the project (GetSiteData returns an empty table).</summary>
    public sealed partial class SPSiteDataQuery
    {
        public string Query { get; set; }
        public string Lists { get; set; }
        public string Webs { get; set; }
        public string ViewFields { get; set; }
        public uint RowLimit { get; set; }
    }

    /// <summary>Evaluates Where (And/Or/Eq/Neq/Gt/Geq/Lt/Leq/IsNull/IsNotNull/Contains/BeginsWith), OrderBy, RowLimit, Folder and Scope.</summary>
    internal static class Caml
    {
        public static List<ItemData> Run(ListData list, SPQuery q, string folderUrl)
        {
            string scope = null;
            if (!string.IsNullOrEmpty(q.ViewAttributes))
            {
                var m = Regex.Match(q.ViewAttributes, "Scope\\s*=\\s*[\"'](\\w+)[\"']", RegexOptions.IgnoreCase);
                if (m.Success) scope = m.Groups[1].Value;
            }
            bool recursive = string.Equals(scope, "Recursive", StringComparison.OrdinalIgnoreCase);
            bool recursiveAll = string.Equals(scope, "RecursiveAll", StringComparison.OrdinalIgnoreCase);
            bool filesOnly = string.Equals(scope, "FilesOnly", StringComparison.OrdinalIgnoreCase);

            IEnumerable<ItemData> items = list.Items.Where(i =>
            {
                bool direct = string.Equals(i.FolderUrl, folderUrl, StringComparison.OrdinalIgnoreCase);
                if (recursive) return !i.IsFolder && Model.Under("/" + i.FolderUrl, "/" + folderUrl);
                if (recursiveAll) return Model.Under("/" + i.FolderUrl, "/" + folderUrl);
                if (filesOnly) return direct && !i.IsFolder;
                return direct;
            });

            XElement where = null, orderBy = null;
            if (!string.IsNullOrWhiteSpace(q.Query))
            {
                var root = XElement.Parse("<Query>" + q.Query + "</Query>");
                if (root.Elements().Count() == 1 && root.Elements().First().Name.LocalName == "Query") root = root.Elements().First();
                where = root.Elements().FirstOrDefault(e => e.Name.LocalName == "Where");
                orderBy = root.Elements().FirstOrDefault(e => e.Name.LocalName == "OrderBy");
            }
            if (where != null)
            {
                var cond = where.Elements().FirstOrDefault();
                if (cond != null) items = items.Where(i => Eval(list, cond, i)).ToList();
            }

            var result = items.OrderBy(i => i.Id).ToList();
            if (orderBy != null)
            {
                IOrderedEnumerable<ItemData> sorted = null;
                foreach (var fr in orderBy.Elements().Where(e => e.Name.LocalName == "FieldRef"))
                {
                    var f = FieldOf(list, fr);
                    bool asc = !string.Equals((string)fr.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
                    Func<ItemData, object> key = i => Values.Get(i, f.InternalName);
                    var cmp = Comparer<object>.Create(CompareValues);
                    sorted = sorted == null
                        ? (asc ? result.OrderBy(key, cmp) : result.OrderByDescending(key, cmp))
                        : (asc ? sorted.ThenBy(key, cmp) : sorted.ThenByDescending(key, cmp));
                }
                if (sorted != null) result = sorted.ToList();
            }
            if (q.RowLimit > 0 && result.Count > q.RowLimit) result = result.Take((int)q.RowLimit).ToList();
            return result;
        }

        private static FieldData FieldOf(ListData list, XElement fieldRef)
        {
            string name = (string)fieldRef.Attribute("Name");
            string id = (string)fieldRef.Attribute("ID");
            FieldData f = null;
            if (!string.IsNullOrEmpty(id)) f = list.Field(new Guid(id));
            else if (!string.IsNullOrEmpty(name)) f = list.Fields.FirstOrDefault(x => string.Equals(x.InternalName, name, StringComparison.OrdinalIgnoreCase));
            if (f == null) throw new SPException("One or more field types are not installed properly. Go to the list settings page to delete these fields.");
            return f;
        }

        private static bool Eval(ListData list, XElement e, ItemData item)
        {
            string op = e.Name.LocalName;
            var kids = e.Elements().ToList();
            switch (op)
            {
                case "And": return kids.All(k => Eval(list, k, item));
                case "Or": return kids.Any(k => Eval(list, k, item));
            }
            var fr = kids.FirstOrDefault(k => k.Name.LocalName == "FieldRef");
            if (fr == null) throw new SPException("Cannot complete this action. Please try again. (CAML: " + op + " without FieldRef)");
            var f = FieldOf(list, fr);
            object raw = Values.Get(item, f.InternalName);
            bool isNull = raw == null || (raw is string && ((string)raw).Length == 0);
            if (op == "IsNull") return isNull;
            if (op == "IsNotNull") return !isNull;

            var valueEl = kids.FirstOrDefault(k => k.Name.LocalName == "Value");
            string type = valueEl == null ? f.TypeAsString : ((string)valueEl.Attribute("Type") ?? f.TypeAsString);
            string text = valueEl == null ? "" : valueEl.Value;
            bool lookupId = string.Equals((string)fr.Attribute("LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase);
            bool includeTime = string.Equals((string)valueEl?.Attribute("IncludeTimeValue"), "TRUE", StringComparison.OrdinalIgnoreCase);

            if (isNull) return op == "Neq";

            // the item's value(s) to compare, as candidates (multi-value fields match when one matches)
            var candidates = new List<object>();
            string rawText = raw as string;
            if (rawText != null && rawText.Contains(";#"))
            {
                var parts = rawText.Split(new[] { ";#" }, StringSplitOptions.None);
                bool lookupPairs = f.Type == SPFieldType.User || f.Type == SPFieldType.Lookup || Regex.IsMatch(parts[0], "^-?\\d+$");
                if (lookupPairs)
                    for (int i = 0; i + 1 < parts.Length; i += 2) candidates.Add(lookupId ? parts[i] : parts[i + 1]);
                else
                    candidates.AddRange(parts.Where(p => p.Length > 0));
            }
            else candidates.Add(raw);

            return candidates.Any(c => Compare(op, c, text, type, includeTime));
        }

        private static bool Compare(string op, object itemValue, string text, string type, bool includeTime)
        {
            var inv = CultureInfo.InvariantCulture;
            int? cmp = null;
            switch ((type ?? "").ToLowerInvariant())
            {
                case "counter": case "integer": case "number": case "currency": case "lookup" when Regex.IsMatch(text, "^-?\\d+$"):
                    double a, b;
                    if (double.TryParse(Convert.ToString(itemValue, inv), NumberStyles.Float, inv, out a) && double.TryParse(text.Trim(), NumberStyles.Float, inv, out b))
                        cmp = a.CompareTo(b);
                    break;
                case "datetime":
                    DateTime da, db;
                    if (TryDate(itemValue, out da) && TryDate(text, out db))
                        cmp = includeTime ? da.CompareTo(db) : da.Date.CompareTo(db.Date);
                    break;
                case "boolean":
                    bool ba = itemValue is bool ? (bool)itemValue : Convert.ToString(itemValue, inv) == "1" || string.Equals(Convert.ToString(itemValue, inv), "true", StringComparison.OrdinalIgnoreCase);
                    bool bb = text.Trim() == "1" || string.Equals(text.Trim(), "true", StringComparison.OrdinalIgnoreCase);
                    cmp = ba == bb ? 0 : 1;
                    break;
            }
            string s = itemValue is DateTime ? ((DateTime)itemValue).ToString("s", inv) : Convert.ToString(itemValue, inv);
            switch (op)
            {
                case "Contains": return s.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
                case "BeginsWith": return s.StartsWith(text, StringComparison.OrdinalIgnoreCase);
            }
            int c = cmp ?? string.Compare(s, text, StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case "Eq": return c == 0;
                case "Neq": return c != 0;
                case "Gt": return c > 0;
                case "Geq": return c >= 0;
                case "Lt": return c < 0;
                case "Leq": return c <= 0;
                // Other SharePoint 2010 comparison elements, such as In, Membership or
                // DateRangesOverlap, reach this point whenever the item's value is not empty and
                // throw here, while SharePoint evaluates them.
                default: throw new SPException("Cannot complete this action. Please try again. (CAML element " + op + " is not supported)");
            }
        }

        private static bool TryDate(object v, out DateTime d)
        {
            if (v is DateTime) { d = (DateTime)v; return true; }
            string s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind, out d)
                || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out d);
        }

        private static int CompareValues(object a, object b)
        {
            if (a == null) return b == null ? 0 : -1;
            if (b == null) return 1;
            if (a is DateTime && b is DateTime) return ((DateTime)a).CompareTo((DateTime)b);
            if ((a is int || a is double) && (b is int || b is double)) return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
            return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }
    }
}
