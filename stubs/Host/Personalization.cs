// Stand-in for SharePoint's web part personalization store (the content database's saved web part properties): the
// [Personalizable] property values that a request changed are saved per page and part ID in App_Data/personalization.xml
// (created on the first save), and applied to the part on every later request before it creates its child controls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;

namespace StandIn
{
    public static class PersonalizationStore
    {
        static readonly object Gate = new object();
        static string FilePath { get { return Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "personalization.xml"); } }

        static IEnumerable<PropertyInfo> Properties(WebPart part)
        {
            return part.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite
                && p.GetIndexParameters().Length == 0 && p.IsDefined(typeof(PersonalizableAttribute), true));
        }

        static XElement Element(XDocument doc, string page, string id)
        {
            return doc.Root.Elements("part").FirstOrDefault(x => (string)x.Attribute("page") == page && (string)x.Attribute("id") == id);
        }

        static string PageKey { get { return HttpContext.Current.Request.FilePath.ToLowerInvariant(); } }

        /// <summary>The part's personalizable property values, as invariant strings.</summary>
        public static Dictionary<string, string> Snapshot(WebPart part)
        {
            var values = new Dictionary<string, string>();
            foreach (PropertyInfo p in Properties(part))
                try { values[p.Name] = TypeDescriptor.GetConverter(p.PropertyType).ConvertToInvariantString(p.GetValue(part, null)); }
                catch (Exception) { } // a property that cannot be read is not personalized
            return values;
        }

        /// <summary>Sets the part's saved property values (those of this page and part ID).</summary>
        public static void Apply(WebPart part)
        {
            XElement saved;
            lock (Gate) saved = File.Exists(FilePath) ? Element(XDocument.Load(FilePath), PageKey, part.ID) : null;
            if (saved == null) return;
            foreach (PropertyInfo p in Properties(part))
            {
                XElement value = saved.Elements("property").FirstOrDefault(x => (string)x.Attribute("name") == p.Name);
                if (value != null) p.SetValue(part, TypeDescriptor.GetConverter(p.PropertyType).ConvertFromInvariantString((string)value.Attribute("value")), null);
            }
        }

        /// <summary>Saves the part's property values that differ from <paramref name="before"/>.</summary>
        public static void Save(WebPart part, Dictionary<string, string> before)
        {
            var changed = Snapshot(part).Where(v => before.ContainsKey(v.Key) && before[v.Key] != v.Value).ToList();
            if (changed.Count == 0) return;
            lock (Gate)
            {
                XDocument doc = File.Exists(FilePath) ? XDocument.Load(FilePath) : new XDocument(new XElement("personalization"));
                XElement saved = Element(doc, PageKey, part.ID);
                if (saved == null) doc.Root.Add(saved = new XElement("part", new XAttribute("page", PageKey), new XAttribute("id", part.ID)));
                foreach (var v in changed)
                {
                    saved.Elements("property").Where(x => (string)x.Attribute("name") == v.Key).Remove();
                    saved.Add(new XElement("property", new XAttribute("name", v.Key), new XAttribute("value", v.Value)));
                }
                doc.Save(FilePath);
            }
        }
    }
}
