// Stand-in for SharePoint 2010's object model (not the real product): fields of lists and the built-in fields of the list templates.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Microsoft.SharePoint
{
    public partial class SPField
    {
        internal readonly FieldData data;
        private readonly SPList list;
        internal SPField(FieldData data, SPList list) { this.data = data; this.list = list; }

        internal static SPField Wrap(FieldData d, SPList list)
        {
            switch (d.Type)
            {
                case SPFieldType.Number: return new SPFieldNumber(d, list);
                case SPFieldType.Choice: return new SPFieldChoice(d, list);
                case SPFieldType.MultiChoice: return new SPFieldMultiChoice(d, list);
                case SPFieldType.User: return new SPFieldUser(d, list);
                case SPFieldType.Lookup: return new SPFieldLookup(d, list);
                case SPFieldType.DateTime: return new SPFieldDateTime(d, list);
                case SPFieldType.Text: return new SPFieldText(d, list);
                case SPFieldType.Note: return new SPFieldMultiLineText(d, list);
                default: return new SPField(d, list);
            }
        }

        public Guid Id { get { return data.Id; } }
        public string InternalName { get { return data.InternalName; } }
        /// <summary>
        /// StaticName always equals InternalName in this stub, while in SharePoint the two are
        /// separate properties that can differ.
        /// </summary>
        public string StaticName { get { return data.InternalName; } }
        public string Title { get { return data.Title; } set { data.Title = value; } }
        public string TypeAsString { get { return data.TypeAsString; } }
        public SPFieldType Type { get { return data.Type; } }
        public bool Hidden { get { return data.Hidden; } set { data.Hidden = value; } }
        public bool ReadOnlyField { get { return data.ReadOnly; } set { data.ReadOnly = value; } }
        public bool Required { get { return data.Required; } set { data.Required = value; } }
        public string DefaultValue { get { return data.Default == null ? null : Convert.ToString(data.Default, System.Globalization.CultureInfo.InvariantCulture); } }
        public SPList ParentList { get { return list; } }
        /// <summary>
        /// Update does nothing in this stub because the setters above write straight into the
        /// shared field data, so changes take effect at once; in SharePoint, changed field
        /// properties are saved only when Update is called.
        /// </summary>
        public void Update() { }
        public override string ToString() { return data.Title; }
    }

    public partial class SPFieldNumber : SPField
    {
        internal SPFieldNumber(FieldData d, SPList l) : base(d, l) { }
        public bool ShowAsPercentage { get { return data.ShowAsPercentage; } set { data.ShowAsPercentage = value; } }
    }

    public partial class SPFieldMultiChoice : SPField
    {
        internal SPFieldMultiChoice(FieldData d, SPList l) : base(d, l) { }
        public StringCollection Choices
        {
            get { var c = new StringCollection(); c.AddRange(data.Choices ?? new string[0]); return c; }
        }
    }

    public partial class SPFieldChoice : SPFieldMultiChoice
    {
        internal SPFieldChoice(FieldData d, SPList l) : base(d, l) { }
    }

    public partial class SPFieldLookup : SPField
    {
        internal SPFieldLookup(FieldData d, SPList l) : base(d, l) { }
        /// <summary>
        /// Read-only here and derived from TypeAsString ending in "Multi" (for example LookupMulti
        /// or UserMulti), while in SharePoint code can also set it.
        /// </summary>
        public bool AllowMultipleValues { get { return data.TypeAsString.EndsWith("Multi"); } }
    }

    public partial class SPFieldUser : SPFieldLookup
    {
        internal SPFieldUser(FieldData d, SPList l) : base(d, l) { }
    }

    public partial class SPFieldDateTime : SPField
    {
        internal SPFieldDateTime(FieldData d, SPList l) : base(d, l) { }
    }

    public partial class SPFieldText : SPField
    {
        internal SPFieldText(FieldData d, SPList l) : base(d, l) { }
    }

    public partial class SPFieldMultiLineText : SPField
    {
        internal SPFieldMultiLineText(FieldData d, SPList l) : base(d, l) { }
    }

    public partial class SPFieldCollection : IEnumerable<SPField>
    {
        private readonly SPList list;
        internal SPFieldCollection(SPList list) { this.list = list; }
        private List<FieldData> Items { get { return list.data.Fields; } }

        public int Count { get { return Items.Count; } }
        public SPList List { get { return list; } }
        public SPField this[int index] { get { return SPField.Wrap(Items[index], list); } }

        /// <summary>The field with that id; throws when the list has none.</summary>
        public SPField this[Guid id]
        {
            get
            {
                var f = list.data.Field(id);
                if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
                return SPField.Wrap(f, list);
            }
        }

        /// <summary>The field with that display name; throws when the list has none.</summary>
        public SPField this[string displayName]
        {
            get
            {
                var f = Items.FirstOrDefault(x => string.Equals(x.Title, displayName, StringComparison.OrdinalIgnoreCase));
                if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
                return SPField.Wrap(f, list);
            }
        }

        public bool Contains(Guid id) { return list.data.Field(id) != null; }
        public bool ContainsField(string fieldName) { return list.data.Field(fieldName) != null; }

        /// <summary>By internal name or display name; throws when missing.</summary>
        public SPField GetField(string strName)
        {
            var f = list.data.Field(strName);
            if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
            return SPField.Wrap(f, list);
        }

        public SPField GetFieldByInternalName(string strName)
        {
            var f = Items.FirstOrDefault(x => string.Equals(x.InternalName, strName, StringComparison.OrdinalIgnoreCase));
            if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
            return SPField.Wrap(f, list);
        }

        public SPField TryGetFieldByStaticName(string staticName)
        {
            var f = Items.FirstOrDefault(x => string.Equals(x.InternalName, staticName, StringComparison.OrdinalIgnoreCase));
            return f == null ? null : SPField.Wrap(f, list);
        }

        /// <summary>Adds a field (internal name = display name without spaces); returns the internal name.</summary>
        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
        {
            // Only spaces are encoded in the internal name, and neither its length nor an existing
            // field with the same name is checked, whereas SharePoint also encodes other special
            // characters, limits internal names to 32 characters and refuses a duplicate display
            // name.
            var f = FieldTemplates.Make(Guid.NewGuid(), strDisplayName.Replace(" ", "_x0020_"), strDisplayName, type);
            f.Required = bRequired;
            Items.Add(f);
            return f.InternalName;
        }

        public IEnumerator<SPField> GetEnumerator() { return Items.Select(f => SPField.Wrap(f, list)).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>The built-in fields each list template starts with (ids, internal names, types, hidden/read-only flags as in SharePoint 2010).</summary>
    internal static class FieldTemplates
    {
        public static FieldData Make(Guid id, string name, string title, SPFieldType type, bool hidden = false, bool readOnly = false, string typeAsString = null)
        {
            return new FieldData { Id = id, InternalName = name, Title = title, Type = type, TypeAsString = typeAsString ?? type.ToString(), Hidden = hidden, ReadOnly = readOnly };
        }

        private static FieldData Choice(Guid id, string name, string title, object def, params string[] choices)
        {
            var f = Make(id, name, title, SPFieldType.Choice);
            f.Choices = choices;
            f.Default = def;
            return f;
        }

        public static readonly string[] TaskStatusChoices = { "Not Started", "In Progress", "Completed", "Deferred", "Waiting on someone else" };
        public static readonly string[] PriorityChoices = { "(1) High", "(2) Normal", "(3) Low" };

        public static List<FieldData> For(SPListTemplateType template)
        {
            var b = SPBuiltInFieldId.Title;
            var list = new List<FieldData>
            {
                Make(SPBuiltInFieldId.ID, "ID", "ID", SPFieldType.Counter, false, true),
                Make(SPBuiltInFieldId.ContentType, "ContentType", "Content Type", SPFieldType.Computed, false, true),
                Make(SPBuiltInFieldId.Title, "Title", "Title", SPFieldType.Text),
                Make(SPBuiltInFieldId.Modified, "Modified", "Modified", SPFieldType.DateTime, false, true),
                Make(SPBuiltInFieldId.Created, "Created", "Created", SPFieldType.DateTime, false, true),
                Make(SPBuiltInFieldId.Author, "Author", "Created By", SPFieldType.User, false, true),
                Make(SPBuiltInFieldId.Editor, "Editor", "Modified By", SPFieldType.User, false, true),
                Make(SPBuiltInFieldId.FileRef, "FileRef", "URL Path", SPFieldType.Lookup, true, true),
                Make(SPBuiltInFieldId.FileDirRef, "FileDirRef", "Path", SPFieldType.Lookup, true, true),
                Make(SPBuiltInFieldId.FSObjType, "FSObjType", "Item Type", SPFieldType.Lookup, true, true),
                Make(SPBuiltInFieldId.UniqueId, "UniqueId", "Unique Id", SPFieldType.Lookup, true, true),
                Make(SPBuiltInFieldId.EncodedAbsUrl, "EncodedAbsUrl", "Encoded Absolute URL", SPFieldType.Computed, true, true),
                Make(SPBuiltInFieldId.File_x0020_Type, "File_x0020_Type", "File Type", SPFieldType.Text, true, true),
            };
            bool library = Model.BaseTypeOf(template) == SPBaseType.DocumentLibrary;
            list.Add(library
                ? Make(SPBuiltInFieldId.FileLeafRef, "FileLeafRef", "Name", SPFieldType.File)
                : Make(SPBuiltInFieldId.FileLeafRef, "FileLeafRef", "Name", SPFieldType.File, true, true));
            if (!library && template != SPListTemplateType.UserInformation)
                list.Add(Make(SPBuiltInFieldId.Attachments, "Attachments", "Attachments", SPFieldType.Attachments));

            switch (template)
            {
                case SPListTemplateType.Tasks:
                case SPListTemplateType.GanttTasks:
                case SPListTemplateType.TasksWithTimelineAndHierarchy:
                case SPListTemplateType.AdminTasks:
                    list.Add(Choice(SPBuiltInFieldId.Priority, "Priority", "Priority", "(2) Normal", PriorityChoices));
                    list.Add(Choice(SPBuiltInFieldId.TaskStatus, "Status", "Status", "Not Started", TaskStatusChoices));
                    var pc = Make(SPBuiltInFieldId.PercentComplete, "PercentComplete", "% Complete", SPFieldType.Number);
                    pc.ShowAsPercentage = true;
                    list.Add(pc);
                    list.Add(Make(SPBuiltInFieldId.AssignedTo, "AssignedTo", "Assigned To", SPFieldType.User));
                    list.Add(Make(SPBuiltInFieldId.Body, "Body", "Description", SPFieldType.Note));
                    var sd = Make(SPBuiltInFieldId.StartDate, "StartDate", "Start Date", SPFieldType.DateTime);
                    sd.Default = "[today]";
                    list.Add(sd);
                    list.Add(Make(SPBuiltInFieldId.TaskDueDate, "DueDate", "Due Date", SPFieldType.DateTime));
                    break;
                case SPListTemplateType.Events:
                    list.Add(Make(SPBuiltInFieldId.Location, "Location", "Location", SPFieldType.Text));
                    list.Add(Make(SPBuiltInFieldId.EventDate, "EventDate", "Start Time", SPFieldType.DateTime));
                    list.Add(Make(SPBuiltInFieldId.EndDate, "EndDate", "End Time", SPFieldType.DateTime));
                    list.Add(Make(SPBuiltInFieldId.Comments, "Description", "Description", SPFieldType.Note));
                    list.Add(Choice(SPBuiltInFieldId.Category, "Category", "Category", null, "Meeting", "Work hours", "Business", "Holiday", "Get-together", "Gifts", "Birthday", "Anniversary"));
                    break;
                case SPListTemplateType.Links:
                    list.Add(Make(SPBuiltInFieldId.URL, "URL", "URL", SPFieldType.URL));
                    list.Add(Make(SPBuiltInFieldId.Comments, "Comments", "Notes", SPFieldType.Note));
                    break;
                case SPListTemplateType.Announcements:
                    list.Add(Make(SPBuiltInFieldId.Body, "Body", "Body", SPFieldType.Note));
                    list.Add(Make(SPBuiltInFieldId.Expires, "Expires", "Expires", SPFieldType.DateTime));
                    break;
                case SPListTemplateType.IssueTracking:
                    list.Add(Make(SPBuiltInFieldId.AssignedTo, "AssignedTo", "Assigned To", SPFieldType.User));
                    list.Add(Choice(SPBuiltInFieldId.IssueStatus, "Status", "Issue Status", "Active", "Active", "Resolved", "Closed"));
                    list.Add(Choice(SPBuiltInFieldId.Priority, "Priority", "Priority", "(2) Normal", PriorityChoices));
                    list.Add(Make(SPBuiltInFieldId.Comments, "Comment", "Description", SPFieldType.Note));
                    list.Add(Choice(SPBuiltInFieldId.Category, "Category", "Category", "(2) Category2", "(1) Category1", "(2) Category2", "(3) Category3"));
                    list.Add(Make(SPBuiltInFieldId.TaskDueDate, "DueDate", "Due Date", SPFieldType.DateTime));
                    break;
                case SPListTemplateType.UserInformation:
                    list.Add(Make(SPBuiltInFieldId.Name, "Name", "Account", SPFieldType.Text));
                    list.Add(Make(SPBuiltInFieldId.EMail, "EMail", "Work e-mail", SPFieldType.Text));
                    list.First(f => f.InternalName == "Title").Title = "Name";
                    break;
            }
            return list;
        }
    }
}
