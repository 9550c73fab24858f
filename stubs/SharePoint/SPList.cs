// Stand-in for SharePoint's lists and their parts: SPListCollection, SPList, SPField(Collection), SPView(Collection),
// SPFolder, SPQuery, SPListItem(Collection). The data comes from the site data file (SiteData.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    public sealed class SPListCollection
    {
        readonly SPWeb web;
        internal SPListCollection(SPWeb web) { this.web = web; }

        public SPList this[string strListName]
        {
            get
            {
                SPList l = TryGetList(strListName);
                if (l == null) throw new ArgumentException("List '" + strListName + "' does not exist at site with URL '" + web.Url + "'.");
                return l;
            }
        }

        public SPList TryGetList(string listTitle)
        {
            ListData l = web.W.Lists.FirstOrDefault(x => string.Equals(x.Title, listTitle, StringComparison.OrdinalIgnoreCase));
            return l == null ? null : new SPList(web, l);
        }
    }

    public sealed class SPList
    {
        internal readonly ListData L;
        internal SPList(SPWeb web, ListData l) { ParentWeb = web; L = l; }

        public SPWeb ParentWeb { get; private set; }
        public Guid ID { get { return L.Id; } }
        public string Title { get { return L.Title; } }
        public SPFieldCollection Fields { get { return new SPFieldCollection(L); } }
        public SPViewCollection Views { get { return new SPViewCollection(L); } }
        public SPView DefaultView { get { return L.Views.FirstOrDefault(v => v.DefaultView) ?? L.Views.FirstOrDefault(); } }
        /// <summary>
        /// Only two base types come out here, while SharePoint also reports Issue, Survey and
        /// DiscussionBoard for such lists.
        /// </summary>
        public SPBaseType BaseType { get { return L.IsLibrary ? SPBaseType.DocumentLibrary : SPBaseType.GenericList; } }
        public int ItemCount { get { return L.Items.Count; } }
        public SPFolder RootFolder { get { return new SPFolder(ParentWeb, L.Root, true); } }

        public string DefaultViewUrl
        {
            get { SPView v = DefaultView; return v == null ? Form("AllItems.aspx") : SiteData.Join(ParentWeb.ServerRelativeUrl, v.Url); }
        }
        public string DefaultNewFormUrl { get { return Form(L.IsLibrary ? "Upload.aspx" : "NewForm.aspx"); } }
        public string DefaultDisplayFormUrl { get { return Form("DispForm.aspx"); } }
        public string DefaultEditFormUrl { get { return Form("EditForm.aspx"); } }
        string Form(string page) { return L.Root + (L.IsLibrary ? "/Forms/" : "/") + page; }

        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            UserData u = ParentWeb.D.CurrentUser;
            if (u == null) return false;
            SPBasePermissions p;
            // Only the user's own entry counts here. A list entry replaces the site-level mask and
            // group membership grants nothing, whereas SharePoint combines the role assignments of
            // the user and of their groups.
            if (!L.Perms.TryGetValue(u.Id, out p)) p = u.Perms;
            return (p & permissionMask) == permissionMask;
        }

        public SPListItemCollection GetItems(SPQuery query)
        {
            if (!DoesUserHavePermissions(SPBasePermissions.ViewListItems)) throw new UnauthorizedAccessException("Access denied.");
            UserData u = ParentWeb.D.CurrentUser;
            return new SPListItemCollection(Caml.Select(L, query, u == null ? 0 : u.Id).Select(v => new SPListItem(this, v)).ToList());
        }
    }

    public sealed class SPField
    {
        internal SPField(string title, string internalName, SPFieldType type, string typeAsString)
        {
            Title = title; InternalName = internalName; Type = type; TypeAsString = typeAsString;
        }
        public string Title { get; private set; }
        public string InternalName { get; private set; }
        public SPFieldType Type { get; private set; }
        public string TypeAsString { get; private set; }
    }

    public sealed class SPFieldCollection
    {
        readonly ListData l;
        internal SPFieldCollection(ListData l) { this.l = l; }

        // display name or internal name
        public SPField this[string strDisplayName]
        {
            get
            {
                SPField f = l.Field(strDisplayName);
                if (f == null) throw new ArgumentException("Value does not fall within the expected range. (field '" + strDisplayName + "')");
                return f;
            }
        }

        public bool ContainsField(string strName) { return l.Field(strName) != null; }
    }

    public sealed class SPView
    {
        internal SPView(string title, string query, uint rowLimit, bool isDefault, string url)
        {
            Title = title; Query = query; RowLimit = rowLimit; DefaultView = isDefault; Url = url;
        }
        public string Title { get; private set; }
        public string Query { get; private set; }
        public uint RowLimit { get; private set; }
        public bool DefaultView { get; private set; }
        public string Url { get; private set; }
    }

    public sealed class SPViewCollection
    {
        readonly ListData l;
        internal SPViewCollection(ListData l) { this.l = l; }

        public SPView this[string displayName]
        {
            get
            {
                SPView v = l.Views.FirstOrDefault(x => string.Equals(x.Title, displayName, StringComparison.OrdinalIgnoreCase));
                if (v == null) throw new ArgumentException("Value does not fall within the expected range. (view '" + displayName + "')");
                return v;
            }
        }
    }

    public sealed class SPFolder
    {
        readonly SPWeb web;
        internal SPFolder(SPWeb web, string serverRelativeUrl, bool exists) { this.web = web; ServerRelativeUrl = serverRelativeUrl; Exists = exists; }

        public string ServerRelativeUrl { get; private set; }
        public bool Exists { get; private set; }
        public string Name { get { return ServerRelativeUrl.Substring(ServerRelativeUrl.LastIndexOf('/') + 1); } }
        public string Url { get { return SPListItem.WebRelative(web, ServerRelativeUrl); } }
    }

    public sealed class SPQuery
    {
        /// <summary>
        /// Unlike SharePoint's SPQuery, this one has only Query, RowLimit and Folder. It has no
        /// ViewFields, no ViewAttributes (so no recursive scope) and no ListItemCollectionPosition
        /// paging.
        /// </summary>
        public SPQuery() { Query = ""; }

        public string Query { get; set; }
        public uint RowLimit { get; set; }
        public SPFolder Folder { get; set; }
    }

    public sealed class SPListItemCollection : IEnumerable
    {
        readonly List<SPListItem> items;
        internal SPListItemCollection(List<SPListItem> items) { this.items = items; }

        public int Count { get { return items.Count; } }
        public SPListItem this[int index] { get { return items[index]; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public sealed class SPListItem
    {
        readonly Dictionary<string, object> v;
        internal SPListItem(SPList list, Dictionary<string, object> values) { ParentList = list; v = values; }

        public SPList ParentList { get; private set; }
        public int ID { get { return (int)v["ID"]; } }
        public string Title { get { return this["Title"] as string; } }
        public string Name { get { return (string)v["FileLeafRef"]; } }
        public string Url { get { return WebRelative(ParentList.ParentWeb, (string)v["FileRef"]); } }
        public SPFileSystemObjectType FileSystemObjectType { get { return (int)v["FSObjType"] == 1 ? SPFileSystemObjectType.Folder : SPFileSystemObjectType.File; } }

        // display name or internal name; null when the item has no value
        public object this[string fieldName]
        {
            get
            {
                SPField f = ParentList.L.Field(fieldName);
                if (f == null) throw new ArgumentException("Value does not fall within the expected range. (field '" + fieldName + "')");
                object o;
                return v.TryGetValue(f.InternalName, out o) ? o : null;
            }
        }

        internal static string WebRelative(SPWeb web, string serverRelativeUrl)
        {
            string w = web.ServerRelativeUrl.TrimEnd('/') + "/";
            return serverRelativeUrl.StartsWith(w, StringComparison.OrdinalIgnoreCase) ? serverRelativeUrl.Substring(w.Length) : serverRelativeUrl.TrimStart('/');
        }
    }
}
