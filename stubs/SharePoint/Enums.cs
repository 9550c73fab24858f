// Stand-in for SharePoint's enumerations (Microsoft.SharePoint): the members used, with SharePoint's numeric values.
using System;

namespace Microsoft.SharePoint
{
    [Flags]
    public enum SPBasePermissions : ulong
    {
        ViewListItems = 0x1,
        AddListItems = 0x2,
        EditListItems = 0x4,
        DeleteListItems = 0x8,
        ManageLists = 0x800,
        Open = 0x10000,
        AddAndCustomizePages = 0x40000,
        FullMask = 0x7FFFFFFFFFFFFFFF
    }

    public enum SPBaseType { GenericList = 0, DocumentLibrary = 1 }

    public enum SPListTemplateType
    {
        GenericList = 100, DocumentLibrary = 101, Events = 106, Tasks = 107,
        PictureLibrary = 109, XMLForm = 115, WebPageLibrary = 119
    }

    public enum SPFieldType
    {
        Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7,
        Boolean = 8, Number = 9, Currency = 10, URL = 11, Computed = 12, MultiChoice = 15, File = 18,
        User = 20, ModStat = 23
    }

    public enum SPFileSystemObjectType { File = 0, Folder = 1 }

    /// <summary>
    /// SharePoint's Invalid (0) and New (3) members are absent, so those values cast to unnamed
    /// members here.
    /// </summary>
    public enum SPControlMode { Display = 1, Edit = 2 }
}
