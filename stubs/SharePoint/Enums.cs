// Stand-in for SharePoint 2010's object model (not the real product): enumerations and built-in ids with the real values.
using System;

namespace Microsoft.SharePoint
{
    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0x0,
        ViewListItems = 0x1,
        AddListItems = 0x2,
        EditListItems = 0x4,
        DeleteListItems = 0x8,
        ApproveItems = 0x10,
        OpenItems = 0x20,
        ViewVersions = 0x40,
        DeleteVersions = 0x80,
        CancelCheckout = 0x100,
        ManagePersonalViews = 0x200,
        ManageLists = 0x800,
        ViewFormPages = 0x1000,
        Open = 0x10000,
        ViewPages = 0x20000,
        AddAndCustomizePages = 0x40000,
        ApplyThemeAndBorder = 0x80000,
        ApplyStyleSheets = 0x100000,
        ViewUsageData = 0x200000,
        CreateSSCSite = 0x400000,
        ManageSubwebs = 0x800000,
        CreateGroups = 0x1000000,
        ManagePermissions = 0x2000000,
        BrowseDirectories = 0x4000000,
        BrowseUserInfo = 0x8000000,
        AddDelPrivateWebParts = 0x10000000,
        UpdatePersonalWebParts = 0x20000000,
        ManageWeb = 0x40000000,
        UseClientIntegration = 0x1000000000,
        UseRemoteAPIs = 0x2000000000,
        ManageAlerts = 0x4000000000,
        CreateAlerts = 0x8000000000,
        EditMyUserInfo = 0x10000000000,
        EnumeratePermissions = 0x4000000000000000,
        FullMask = 0x7FFFFFFFFFFFFFFF,
    }

    public enum SPBaseType
    {
        UnspecifiedBaseType = -1,
        GenericList = 0,
        DocumentLibrary = 1,
        Unused = 2,
        DiscussionBoard = 3,
        Survey = 4,
        Issue = 5,
    }

    /// <summary>
    /// Only some of SharePoint's list template types are declared here. Others in SharePoint's
    /// enumeration, such as CustomGrid (120) and Posts (301), are absent, so code that names them
    /// does not build against this stub.
    /// </summary>
    public enum SPListTemplateType
    {
        InvalidType = -1,
        NoListTemplate = 0,
        GenericList = 100,
        DocumentLibrary = 101,
        Survey = 102,
        Links = 103,
        Announcements = 104,
        Contacts = 105,
        Events = 106,
        Tasks = 107,
        DiscussionBoard = 108,
        PictureLibrary = 109,
        DataSources = 110,
        WebTemplateCatalog = 111,
        UserInformation = 112,
        WebPartCatalog = 113,
        ListTemplateCatalog = 114,
        XMLForm = 115,
        MasterPageCatalog = 116,
        WebPageLibrary = 119,
        WorkflowHistory = 140,
        GanttTasks = 150,
        TasksWithTimelineAndHierarchy = 171,
        IssueTracking = 1100,
        AdminTasks = 1200,
    }

    public enum PAGETYPE
    {
        PAGE_INVALID = -1,
        PAGE_DEFAULTVIEW = 0,
        PAGE_NORMALVIEW = 1,
        PAGE_DIALOGVIEW = 2,
        PAGE_VIEW = 3,
        PAGE_DISPLAYFORM = 4,
        PAGE_DISPLAYFORMDIALOG = 5,
        PAGE_EDITFORM = 6,
        PAGE_EDITFORMDIALOG = 7,
        PAGE_NEWFORM = 8,
        PAGE_NEWFORMDIALOG = 9,
        PAGE_SOLUTIONFORM = 10,
        PAGE_MAXITEMS = 11,
    }

    public enum SPQueryThrottleOption { Default = 0, Override = 1, Strict = 2 }

    public enum SPFieldType
    {
        Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7,
        Boolean = 8, Number = 9, Currency = 10, URL = 11, Computed = 12, Threading = 13, Guid = 14,
        MultiChoice = 15, GridChoice = 16, Calculated = 17, File = 18, Attachments = 19, User = 20,
        Recurrence = 21, CrossProjectLink = 22, ModStat = 23, Error = 24, ContentTypeId = 25,
        PageSeparator = 26, ThreadIndex = 27, WorkflowStatus = 28, AllDayEvent = 29, WorkflowEventType = 30,
        MaxItems = 31,
    }

    public enum SPRoleType { None = 0, Guest = 1, Reader = 2, Contributor = 3, WebDesigner = 4, Administrator = 5 }

    /// <summary>Ids of SharePoint's built-in fields (the real GUIDs).</summary>
    public static partial class SPBuiltInFieldId
    {
        /// <summary>
        /// Only a few of SharePoint's built-in field ids are declared here. The SharePoint class
        /// has many more, such as LinkTitle, and code that uses those does not build against this
        /// stub.
        /// </summary>
        public static readonly Guid ID = new Guid("1d22ea11-1e32-424e-89ab-9fedbadb6ce1");
        public static readonly Guid Title = new Guid("fa564e0f-0c70-4ab9-b863-0177e6ddd247");
        public static readonly Guid ContentType = new Guid("c042a256-787d-4a6f-8a8a-cf6ab767f12d");
        public static readonly Guid Created = new Guid("8c06beca-0777-48f7-91c7-6da68bc07b69");
        public static readonly Guid Modified = new Guid("28cf69c5-fa48-462a-b5cd-27b6f9d2bd5f");
        public static readonly Guid Author = new Guid("1df5e554-ec7e-46a6-901d-d85a3881cb18");
        public static readonly Guid Editor = new Guid("d31655d1-1d5b-4511-95a1-7a09e9b75bf2");
        public static readonly Guid FileRef = new Guid("94f89715-e097-4e8b-ba79-ea02aa8b7adb");
        public static readonly Guid FileLeafRef = new Guid("8553196d-ec8d-4564-9861-3dbe931050c8");
        public static readonly Guid FileDirRef = new Guid("56605df6-8fa1-47e4-a04c-5b384d59609f");
        public static readonly Guid FSObjType = new Guid("30bb605f-5bae-48fe-b4e3-1f81d9772af9");
        public static readonly Guid File_x0020_Type = new Guid("39360f11-34cf-4356-9945-25c44e68dade");
        public static readonly Guid EncodedAbsUrl = new Guid("7177cfc7-f399-4d4d-905d-37dd51bc90bf");
        public static readonly Guid UniqueId = new Guid("4b7403de-8d94-43e8-9f0f-137a3e298126");
        public static readonly Guid Attachments = new Guid("67df98f4-9dec-48ff-a553-29bece9c5bf4");
        public static readonly Guid Body = new Guid("7662cd2c-f069-4dba-9e35-082cf976e170");
        public static readonly Guid StartDate = new Guid("64cd368d-2f95-4bfc-a1f9-8d4324ecb007");
        public static readonly Guid EventDate = new Guid("64cd368d-2f95-4bfc-a1f9-8d4324ecb007");
        public static readonly Guid TaskDueDate = new Guid("cd21b4c2-6841-4f9e-a23a-738a65f99889");
        public static readonly Guid PercentComplete = new Guid("d2311440-1ed6-46ea-b46d-daa643dc3886");
        public static readonly Guid AssignedTo = new Guid("53101f38-dd2e-458c-b245-0c236cc13d1a");
        public static readonly Guid Priority = new Guid("a8eb573e-9e11-481a-a8c9-1104a54b2fbd");
        public static readonly Guid TaskStatus = new Guid("c15b34c3-ce7d-490a-b133-3f4de8801b76");
        public static readonly Guid IssueStatus = new Guid("3f277a5c-c7ae-4bbe-9d44-0456fb548f94");
        public static readonly Guid EndDate = new Guid("2684f9f2-54be-429f-ba06-76754fc056bf");
        public static readonly Guid Name = new Guid("bfc6f32c-668c-43c4-a903-847cca2f9b3c");
        public static readonly Guid URL = new Guid("c29e077d-f466-4d8e-8bbe-72b66c5f205c");
        public static readonly Guid Comments = new Guid("9da97a8a-1da5-4a77-98d3-4bc10456e700");
        public static readonly Guid EMail = new Guid("fce16b4c-fe53-4793-aaab-b4892e736d15");
        public static readonly Guid Location = new Guid("288f5f32-8462-4175-8f09-dd7ba29359a9");
        public static readonly Guid Expires = new Guid("6a09e75b-8d17-4698-94a8-371eda1af1ac");
        public static readonly Guid Category = new Guid("6df9bd52-550e-4a30-bc31-a4366832a87d");
    }
}
