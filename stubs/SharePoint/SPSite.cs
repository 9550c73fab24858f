// Stand-in for SharePoint's site collection and web (SPSite, SPWeb) and its users and groups (SPMember, SPUser, SPGroup, SPGroupCollection).
using System;
using System.IO;
using System.Globalization;
using System.Linq;

namespace Microsoft.SharePoint
{
    public sealed class SPSite : IDisposable
    {
        internal readonly SiteData D;
        internal readonly string Authority;
        readonly string path;

        // One site collection at "/"; the url's scheme://host:port gives the webs' absolute urls.
        public SPSite(string requestUrl)
        {
            Uri u = new Uri(requestUrl);
            Authority = u.GetLeftPart(UriPartial.Authority);
            path = Uri.UnescapeDataString(u.AbsolutePath);
            D = SiteData.Current;
        }

        public string Url { get { return Authority; } }
        public SPWeb RootWeb { get { return new SPWeb(this, D.Root); } }

        // the web the constructor's url points into (the deepest web whose url starts it)
        public SPWeb OpenWeb()
        {
            WebData best = D.Root;
            foreach (WebData w in D.AllWebs)
                if (w.Url.Length > best.Url.Length && (path.Equals(w.Url, StringComparison.OrdinalIgnoreCase) || path.StartsWith(w.Url + "/", StringComparison.OrdinalIgnoreCase)))
                    best = w;
            return new SPWeb(this, best);
        }

        // server relative ("/sub") or relative to the root web ("sub"); the web must exist
        public SPWeb OpenWeb(string strUrl)
        {
            string url = "/" + (strUrl ?? "").Trim('/');
            WebData w = D.AllWebs.FirstOrDefault(x => x.Url.Equals(url, StringComparison.OrdinalIgnoreCase));
            if (w == null) throw new FileNotFoundException("There is no Web named \"" + url + "\".");
            return new SPWeb(this, w);
        }

        public void Dispose() { }
    }

    public sealed class SPWeb : IDisposable
    {
        readonly SPSite site;
        internal readonly WebData W;

        internal SPWeb(SPSite site, WebData w) { this.site = site; W = w; }

        internal SiteData D { get { return site.D; } }
        public string Url { get { return site.Authority + (W.Url == "/" ? "" : W.Url); } }
        public string ServerRelativeUrl { get { return W.Url; } }
        public string Title { get { return W.Title; } }
        public CultureInfo Locale { get { return W.Locale; } }
        public uint Language { get { return W.Language; } }
        /// <summary>
        /// The flag is only stored. Nothing here reads it, so updates are not refused when it is
        /// false.
        /// </summary>
        public bool AllowUnsafeUpdates { get; set; }
        public SPListCollection Lists { get { return new SPListCollection(this); } }
        public SPGroupCollection SiteGroups { get { return new SPGroupCollection(D); } }

        public SPUser CurrentUser
        {
            get { UserData u = D.CurrentUser; return u == null ? null : new SPUser(u); }
        }

        public bool IsCurrentUserMemberOfGroup(int groupID)
        {
            UserData u = D.CurrentUser;
            // Only direct membership in the group's member list counts.
            return u != null && D.Groups.Any(g => g.Id == groupID && g.Members.Contains(u.Id));
        }

        /// <summary>
        /// The bits come from the user's one site-wide mask, not from this web's role assignments.
        /// All requested bits must be present: a mask of ViewListItems|AddListItems (0x3) fails for
        /// a user holding only 0x1.
        /// </summary>
        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            UserData u = D.CurrentUser;
            return u != null && (u.Perms & permissionMask) == permissionMask;
        }

        internal static string ServerRelative(string url)
        {
            Uri u;
            if (Uri.TryCreate(url, UriKind.Absolute, out u) && (u.Scheme == "http" || u.Scheme == "https")) url = Uri.UnescapeDataString(u.AbsolutePath);
            return url.Length > 1 ? url.TrimEnd('/') : url;
        }

        // the item (in any list of this web) whose FileRef is the url; null when there is none
        public SPListItem GetListItem(string strUrl)
        {
            string url = ServerRelative(strUrl);
            foreach (ListData l in W.Lists)
                foreach (var v in l.Items)
                    if (string.Equals((string)v["FileRef"], url, StringComparison.OrdinalIgnoreCase))
                        return new SPListItem(new SPList(this, l), v);
            return null;
        }

        // a list's root folder or a folder in it; Exists is false when there is no such folder
        public SPFolder GetFolder(string strUrl)
        {
            string url = ServerRelative(strUrl);
            if (!url.StartsWith("/")) url = SiteData.Join(W.Url, url);
            bool exists = W.Lists.Any(l => l.Root.Equals(url, StringComparison.OrdinalIgnoreCase)
                || l.Items.Any(v => (int)v["FSObjType"] == 1 && url.Equals((string)v["FileRef"], StringComparison.OrdinalIgnoreCase)));
            return new SPFolder(this, url, exists);
        }

        public void Dispose() { }
    }

    public abstract class SPMember
    {
        internal SPMember(int id) { ID = id; }
        public int ID { get; private set; }
    }

    public sealed class SPUser : SPMember
    {
        internal SPUser(UserData u) : base(u.Id) { Name = u.Name; Email = u.Email; LoginName = u.Login; }
        public string Name { get; private set; }
        public string Email { get; private set; }
        public string LoginName { get; private set; }
    }

    public sealed class SPGroup : SPMember
    {
        internal SPGroup(GroupData g) : base(g.Id) { Name = g.Name; }
        public string Name { get; private set; }
    }

    public sealed class SPGroupCollection
    {
        readonly SiteData d;
        internal SPGroupCollection(SiteData d) { this.d = d; }

        public SPGroup this[string name]
        {
            get
            {
                GroupData g = d.Groups.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (g == null) throw new SPException("Group cannot be found.");
                return new SPGroup(g);
            }
        }
    }
}
