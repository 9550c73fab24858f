// Stand-in for SharePoint's utilities (Microsoft.SharePoint.Utilities): SPUtility and SPHttpUtility.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        static readonly object outboxLock = new object();

        // "$Resources:Key" (file = defaultResourceFile) or "$Resources:File,Key", read from <site root>/Resources/<file>[.<culture>].resx;
        // the source string comes back unchanged when the file or key is missing
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            const string prefix = "$Resources:";
            if (source == null || !source.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return source;
            string key = source.Substring(prefix.Length), file = defaultResourceFile;
            int comma = key.IndexOf(',');
            if (comma >= 0) { file = key.Substring(0, comma).Trim(); key = key.Substring(comma + 1).Trim(); }
            string culture = "";
            // A language number that CultureInfo rejects leaves culture empty, so only the neutral
            // file is tried.
            try { culture = new CultureInfo((int)language).Name; } catch (ArgumentException) { }
            string dir = Path.Combine(SiteData.SiteRoot, "Resources");
            foreach (string name in culture == "" ? new[] { file } : new[] { file + "." + culture, file })
            {
                string path = Path.Combine(dir, name + ".resx");
                if (!File.Exists(path)) continue;
                XElement data = XDocument.Load(path).Root.Elements("data").FirstOrDefault(d => (string)d.Attribute("name") == key);
                if (data != null && data.Element("value") != null) return data.Element("value").Value;
            }
            return source;
        }

        // No mail server here: the message is appended to <site root>/App_Data/outbox.txt.
        public static bool SendEmail(SPWeb web, StringDictionary messageHeaders, string messageBody)
        {
            StringBuilder sb = new StringBuilder("----- " + DateTime.Now.ToString("s", CultureInfo.InvariantCulture) + " " + web.Url + "\n");
            foreach (DictionaryEntry h in messageHeaders) sb.Append(h.Key + ": " + h.Value + "\n");
            sb.Append("\n" + messageBody + "\n");
            string dir = Path.Combine(SiteData.SiteRoot, "App_Data");
            lock (outboxLock)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "outbox.txt"), sb.ToString());
            }
            return true;
        }
    }

    public static class SPHttpUtility
    {
        public static string HtmlEncode(string s) { return HttpUtility.HtmlEncode(s); }
    }
}
