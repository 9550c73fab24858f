// Stand-in for SharePoint's content database: loads the site's data file, which the other stand-in types read.
//
// Path: environment variable SPSTUB_DATA (absolute) when set, else appSettings "SPDataFile" relative to the
// site root (HttpRuntime.AppDomainAppPath, or the program's folder outside ASP.NET), default App_Data/site.xml.
// Parsed once per path, reloaded when the file's time stamp changes.
//
// <site build="16.0.4000.0" currentUser="1">      build: SPFarm.Local.BuildVersion; currentUser: a user id
//                                                  (environment variable SPSTUB_USER, an id or a login, overrides it)
//   <user id="1" name="Ann Smith" login="i:0#.w|example\ann" email="ann@example.com" permissions="FullMask"/>
//                                                  permissions: SPBasePermissions names, comma separated (site level)
//   <group id="10" name="Mail Senders" members="1,3"/>
//   <web title="Example Site" locale="en-US" language="1033">   the root web "/" (language defaults to the locale's LCID)
//     <web url="sub" title="Sub Site">...</web>   sub webs, url relative to the parent web, same content as a web
//     <list title="Employees" url="Lists/Employees" template="GenericList" id="guid">   template: SPListTemplateType
//                                                  name or number; url web relative; id optional (stable hash)
//       <permission user="4" permissions="ViewListItems"/>      replaces the user's site permissions on this list
//       <field name="HireDate" title="Hire Date" type="DateTime"/>   name = internal name, title = display name
//                                                  (default: name), type = SPFieldType name (also TypeAsString)
//       <view title="All Items" default="TRUE" rowLimit="100" url="Lists/Employees/AllItems.aspx">
//         <Query><Where>..</Where><OrderBy>..</OrderBy></Query></view>      url optional
//       <item ID="1" Title="Ann" HireDate="2019-04-01" .../>   attributes: field internal names; ID optional
//                                                  (previous ID + 1); FileLeafRef = a library file's name;
//                                                  FileRef may be given (a page stored outside the library folder)
//       <folder name="Reports" ID="20">items and folders</folder>
// Every list has the fields ID, Title, Created, Modified, Author, Editor, FileRef, FileDirRef, FileLeafRef and
// FSObjType unless it declares them. Values are written as SharePoint returns them: Lookup "1;#Sales", User
// "3;#Carl Jones", MultiChoice ";#C#;#SQL;#", URL "http://x, Text"; Number/Currency become double, DateTime
// DateTime (invariant, ISO), Boolean bool (1/0/true/false), Counter/Integer/ModStat int; an empty value is null.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    internal sealed class UserData { public int Id; public string Name, Login, Email; public SPBasePermissions Perms; }
    internal sealed class GroupData { public int Id; public string Name; public int[] Members; }

    internal sealed class WebData
    {
        public string Title, Url;
        public CultureInfo Locale;
        public uint Language;
        public List<ListData> Lists = new List<ListData>();
        public List<WebData> Webs = new List<WebData>();
    }

    internal sealed class ListData
    {
        public Guid Id;
        public string Title, Url, Root;
        public SPListTemplateType Template;
        public List<SPField> Fields = new List<SPField>();
        public List<SPView> Views = new List<SPView>();
        public List<Dictionary<string, object>> Items = new List<Dictionary<string, object>>();
        public Dictionary<int, SPBasePermissions> Perms = new Dictionary<int, SPBasePermissions>();

        public bool IsLibrary
        {
            get { return Template == SPListTemplateType.DocumentLibrary || Template == SPListTemplateType.PictureLibrary || Template == SPListTemplateType.XMLForm || Template == SPListTemplateType.WebPageLibrary; }
        }

        // by internal name, then by display name
        public SPField Field(string name)
        {
            return Fields.FirstOrDefault(f => string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase))
                ?? Fields.FirstOrDefault(f => string.Equals(f.Title, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal sealed class SiteData
    {
        static readonly Dictionary<string, SiteData> cache = new Dictionary<string, SiteData>();
        DateTime stamp;
        public Version Build = new Version(16, 0, 4000, 0);
        public int CurrentUserId;
        public List<UserData> Users = new List<UserData>();
        public List<GroupData> Groups = new List<GroupData>();
        public WebData Root;

        public static string SiteRoot
        {
            get
            {
                string root = null;
                try { root = HttpRuntime.AppDomainAppPath; } catch (Exception) { }
                return root ?? AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        public static string DataPath
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("SPSTUB_DATA");
                if (!string.IsNullOrEmpty(env)) return env;
                return Path.Combine(SiteRoot, ConfigurationManager.AppSettings["SPDataFile"] ?? "App_Data/site.xml");
            }
        }

        public static SiteData Current
        {
            get
            {
                string path = DataPath;
                if (!File.Exists(path)) throw new FileNotFoundException("SharePoint stand-in: no site data file", path);
                DateTime t = File.GetLastWriteTimeUtc(path);
                lock (cache)
                {
                    SiteData d;
                    if (!cache.TryGetValue(path, out d) || d.stamp != t)
                        cache[path] = d = new SiteData(XDocument.Load(path).Root) { stamp = t };
                    return d;
                }
            }
        }

        public UserData CurrentUser
        {
            get
            {
                string who = Environment.GetEnvironmentVariable("SPSTUB_USER");
                if (string.IsNullOrEmpty(who)) return Users.FirstOrDefault(u => u.Id == CurrentUserId);
                return Users.FirstOrDefault(u => u.Id.ToString(CultureInfo.InvariantCulture) == who || string.Equals(u.Login, who, StringComparison.OrdinalIgnoreCase));
            }
        }

        public IEnumerable<WebData> AllWebs { get { return Walk(Root); } }

        static IEnumerable<WebData> Walk(WebData w) { return new[] { w }.Concat(w.Webs.SelectMany(Walk)); }

        static string A(XElement e, string name) { XAttribute a = e.Attribute(name); return a == null ? null : a.Value; }

        internal static string Join(string dir, string name) { return dir.TrimEnd('/') + "/" + name.Trim('/'); }

        internal static SPBasePermissions ParsePerms(string s)
        {
            SPBasePermissions p = 0;
            foreach (string n in (s ?? "").Split(new[] { ',', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                p |= (SPBasePermissions)Enum.Parse(typeof(SPBasePermissions), n, true);
            return p;
        }

        SiteData(XElement site)
        {
            if (A(site, "build") != null) Build = new Version(A(site, "build"));
            CurrentUserId = int.Parse(A(site, "currentUser") ?? "0", CultureInfo.InvariantCulture);
            foreach (XElement u in site.Elements("user"))
                Users.Add(new UserData { Id = int.Parse(A(u, "id"), CultureInfo.InvariantCulture), Name = A(u, "name"), Login = A(u, "login"), Email = A(u, "email"), Perms = ParsePerms(A(u, "permissions")) });
            foreach (XElement g in site.Elements("group"))
                Groups.Add(new GroupData { Id = int.Parse(A(g, "id"), CultureInfo.InvariantCulture), Name = A(g, "name"), Members = (A(g, "members") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(m => int.Parse(m.Trim(), CultureInfo.InvariantCulture)).ToArray() });
            Root = LoadWeb(site.Element("web"), null);
        }

        static WebData LoadWeb(XElement e, WebData parent)
        {
            CultureInfo locale = new CultureInfo(A(e, "locale") ?? (parent == null ? "en-US" : parent.Locale.Name));
            WebData w = new WebData
            {
                Title = A(e, "title"),
                Url = parent == null ? "/" : Join(parent.Url, A(e, "url")),
                Locale = locale,
                Language = A(e, "language") != null ? uint.Parse(A(e, "language"), CultureInfo.InvariantCulture) : (uint)locale.LCID
            };
            foreach (XElement l in e.Elements("list")) w.Lists.Add(LoadList(l, w));
            foreach (XElement s in e.Elements("web")) w.Webs.Add(LoadWeb(s, w));
            return w;
        }

        static readonly string[][] builtIn =
        {
            new[] { "ID", "ID", "Counter" }, new[] { "Title", "Title", "Text" }, new[] { "Created", "Created", "DateTime" },
            new[] { "Modified", "Modified", "DateTime" }, new[] { "Author", "Created By", "User" }, new[] { "Editor", "Modified By", "User" },
            new[] { "FileRef", "URL Path", "Lookup" }, new[] { "FileDirRef", "Path", "Lookup" }, new[] { "FileLeafRef", "Name", "File" },
            new[] { "FSObjType", "Item Type", "Integer" }
        };

        static SPField NewField(string name, string title, string type)
        {
            SPFieldType t;
            if (!Enum.TryParse(type, true, out t)) t = type.StartsWith("User") ? SPFieldType.User : type.StartsWith("Lookup") ? SPFieldType.Lookup : SPFieldType.Invalid;
            return new SPField(title ?? name, name, t, type);
        }

        static ListData LoadList(XElement e, WebData web)
        {
            string tpl = A(e, "template") ?? "GenericList";
            int n;
            ListData l = new ListData
            {
                Title = A(e, "title"),
                Url = A(e, "url").Trim('/'),
                Template = int.TryParse(tpl, out n) ? (SPListTemplateType)n : (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), tpl, true)
            };
            l.Root = Join(web.Url, l.Url);
            l.Id = A(e, "id") != null ? new Guid(A(e, "id")) : new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(l.Root.ToLowerInvariant())));
            foreach (string[] b in builtIn) l.Fields.Add(NewField(b[0], b[1], b[2]));
            foreach (XElement f in e.Elements("field"))
            {
                l.Fields.RemoveAll(x => x.InternalName == A(f, "name"));
                l.Fields.Add(NewField(A(f, "name"), A(f, "title"), A(f, "type") ?? "Text"));
            }
            foreach (XElement p in e.Elements("permission"))
                l.Perms[int.Parse(A(p, "user"), CultureInfo.InvariantCulture)] = ParsePerms(A(p, "permissions"));
            foreach (XElement v in e.Elements("view"))
            {
                XElement q = v.Element("Query");
                l.Views.Add(new SPView(A(v, "title"),
                    q == null ? "" : string.Concat(q.Nodes().Select(x => x.ToString(SaveOptions.DisableFormatting))),
                    uint.Parse(A(v, "rowLimit") ?? "0", CultureInfo.InvariantCulture),
                    string.Equals(A(v, "default"), "TRUE", StringComparison.OrdinalIgnoreCase),
                    A(v, "url") ?? l.Url + (l.IsLibrary ? "/Forms/" : "/") + A(v, "title").Replace(" ", "") + ".aspx"));
            }
            int next = 1;
            LoadItems(e, l, l.Root, ref next);
            return l;
        }

        static void LoadItems(XElement parent, ListData l, string dir, ref int next)
        {
            foreach (XElement e in parent.Elements())
            {
                bool folder = e.Name.LocalName == "folder";
                if (!folder && e.Name.LocalName != "item") continue;
                Dictionary<string, object> v = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (XAttribute a in e.Attributes())
                {
                    SPField f = folder && a.Name.LocalName == "name" ? l.Field("FileLeafRef") : l.Fields.FirstOrDefault(x => x.InternalName == a.Name.LocalName);
                    if (f == null) throw new InvalidDataException("List '" + l.Title + "' has no field '" + a.Name.LocalName + "'");
                    v[f.InternalName] = Value(a.Value, f.Type);
                }
                int id = v.ContainsKey("ID") ? (int)v["ID"] : next;
                next = id + 1;
                v["ID"] = id;
                string fileRef = v.ContainsKey("FileRef") ? (string)v["FileRef"] : null;
                string leaf = v.ContainsKey("FileLeafRef") ? (string)v["FileLeafRef"] : fileRef != null ? fileRef.Substring(fileRef.LastIndexOf('/') + 1) : null;
                if (leaf == null)
                {
                    if (folder || l.IsLibrary) throw new InvalidDataException("List '" + l.Title + "': a file or folder needs a name");
                    leaf = id + "_.000";
                }
                v["FileLeafRef"] = leaf;
                v["FileRef"] = fileRef ?? Join(dir, leaf);
                v["FileDirRef"] = dir;
                v["FSObjType"] = folder ? 1 : 0;
                l.Items.Add(v);
                if (folder) LoadItems(e, l, (string)v["FileRef"], ref next);
            }
        }

        static object Value(string s, SPFieldType t)
        {
            if (string.IsNullOrEmpty(s)) return null;
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (t)
            {
                case SPFieldType.Counter: case SPFieldType.Integer: case SPFieldType.ModStat: return int.Parse(s, inv);
                case SPFieldType.Number: case SPFieldType.Currency: return double.Parse(s, inv);
                case SPFieldType.DateTime: return DateTime.Parse(s, inv, DateTimeStyles.RoundtripKind);
                case SPFieldType.Boolean: return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
                default: return s;
            }
        }
    }
}
