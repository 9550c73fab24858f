/*
 * Runs the example site in a separate host process and acts as a browser against it. SiteHost
 * starts the process, reads the listening URL from its output, and sends GET or POST requests that
 * all share one cookie jar; each response becomes a Page. Page keeps the HTML and its URL,
 * rebuilds the form's field values with regular expressions, and posts them back to that same URL
 * with edits, a button name or a __doPostBack target. A test can therefore step through postbacks
 * as a user would, then pull grid data and input names out for its assertions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace AEListSearch.Tests
{
    // Starts the stand-in host on a free loopback port and uses its pages as a browser does.
    public sealed class SiteHost : IDisposable
    {
        /// <summary>
        /// Resolved once for the type; every stub path below is built from it.
        /// </summary>
        public static readonly string Root = FindRoot();
        readonly Process process;
        public readonly string Url;
        /// <summary>
        /// One container serves all requests of this host, so cookies set by one response travel
        /// with the next request and with postbacks.
        /// </summary>
        public readonly CookieContainer Cookies = new CookieContainer();

        public SiteHost(string dataFile = null, string user = null)
        {
            // Takes the first Host.exe found anywhere under the build folder. If none has been
            // built, indexing the empty array throws.
            string host = Directory.GetFiles(Path.Combine(Root, "stubs", "Host", "bin"), "Host.exe", SearchOption.AllDirectories)[0];
            // Runs the host under mono with the site folder as an argument. Output is redirected
            // so the URL the host prints can be read.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + host + "\" \"" + Path.Combine(Root, "stubs", "site") + "\" 0");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // Both variables are set only in the child's environment, so a custom data file or
            // user affects just this host and not the shared one.
            if (dataFile != null) info.EnvironmentVariables["SPSTUB_DATA"] = dataFile;
            if (user != null) info.EnvironmentVariables["SPSTUB_USER"] = user;
            process = Process.Start(info);
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("http://")) { }
            if (line == null) throw new InvalidOperationException("the host did not start");
            // The trailing slash is removed because the paths given to Get start with /.
            Url = line.Trim().TrimEnd('/');
        }

        // Writes a copy of the example site's data with one text replaced, for a host of its own.
        public static string SiteData(string name, string oldText, string newText)
        {
            // The copy gets a fixed name in the temp folder, so a later call with the same name
            // overwrites the earlier copy.
            string data = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllText(data, File.ReadAllText(Path.Combine(Root, "stubs", "site", "App_Data", "site.xml")).Replace(oldText, newText));
            return data;
        }

        static string FindRoot()
        {
            // Walks up from the test binaries' folder, one parent at a time, until it reaches a
            // folder that contains stubs/site.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "site"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public Page Get(string path)
        {
            return Send(Url + path, null, null);
        }

        internal Page Send(string url, string body, string referer)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "Mozilla/5.0 (X11; Linux x86_64) Chrome/120.0 Safari/537.36";
            request.CookieContainer = Cookies;
            // Following redirects lets a post answered with a redirect return the final page.
            request.AllowAutoRedirect = true;
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                byte[] data = Encoding.UTF8.GetBytes(body);
                // ContentLength is the UTF-8 byte count, not the string length, so values that are
                // not ASCII are still sent in full.
                request.ContentLength = data.Length;
                using (Stream s = request.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            // GetResponse throws WebException for error status codes, so a failing page fails the
            // test instead of returning a body.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return new Page(this, url, reader.ReadToEnd(), response.ContentType, response.Headers["Content-Disposition"]);
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException if the process has already exited. That
            // exception is ignored so Dispose still releases the handle.
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }

    // A page as the browser holds it: its HTML and its form's fields, posted back with changes.
    public sealed class Page
    {
        readonly SiteHost host;
        readonly string url;
        public readonly string Html, ContentType, Disposition;

        internal Page(SiteHost host, string url, string html, string contentType, string disposition)
        {
            this.host = host; this.url = url; Html = html; ContentType = contentType; Disposition = disposition;
        }

        // the form's successful fields: hidden and text inputs, checked boxes, selected options
        public Dictionary<string, string> Fields()
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(Html, "<input[^>]*>", RegexOptions.IgnoreCase))
            {
                // An input with no type attribute is treated as text, as browsers do.
                string type = Attr(m.Value, "type") ?? "text", name = Attr(m.Value, "name");
                if (name == null || type == "submit" || type == "button" || type == "image") continue;
                // Checkboxes and radio buttons count only when checked, found by a substring
                // search over the whole tag.
                if ((type == "checkbox" || type == "radio") && !m.Value.Contains("checked")) continue;
                // A checked box with no value posts "on". Values are HTML-decoded because the
                // server encoded them in the markup, and a later input with the same name replaces
                // an earlier one.
                fields[name] = HttpUtility.HtmlDecode(Attr(m.Value, "value") ?? (type == "checkbox" ? "on" : ""));
            }
            foreach (Match m in Regex.Matches(Html, "<select[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                // A select posts its selected option, or its first option when none is marked
                // selected.
                Match sel = Regex.Match(m.Groups[2].Value, "<option[^>]*selected[^>]*value=\"([^\"]*)\"");
                Match first = Regex.Match(m.Groups[2].Value, "<option[^>]*value=\"([^\"]*)\"");
                fields[m.Groups[1].Value] = HttpUtility.HtmlDecode(sel.Success ? sel.Groups[1].Value : first.Groups[1].Value);
            }
            return fields;
        }

        static string Attr(string tag, string name)
        {
            // Matches only double-quoted attributes preceded by whitespace, and returns null when
            // the attribute is absent.
            Match m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        // the names of the text boxes, in the page's order
        public List<string> TextBoxes()
        {
            List<string> names = new List<string>();
            // Only inputs written with type="text" count, kept in page order, so an index like [1]
            // addresses the second box.
            foreach (Match m in Regex.Matches(Html, "<input[^>]*type=\"text\"[^>]*>"))
                names.Add(Attr(m.Value, "name"));
            return names;
        }

        // the name of the first field whose name ends with the given text
        public string Field(string suffix)
        {
            // Successful fields are searched first. The raw markup is searched next, so the names
            // of buttons and unchecked boxes are found too.
            foreach (string name in Fields().Keys) if (name.EndsWith(suffix)) return name;
            Match m = Regex.Match(Html, "name=\"([^\"]*" + Regex.Escape(suffix) + ")\"");
            if (m.Success) return m.Groups[1].Value;
            throw new KeyNotFoundException(suffix);
        }

        // posts the form back: changed fields, a submit button's name, or __EVENTTARGET/__EVENTARGUMENT
        public Page Post(Dictionary<string, string> changes = null, string button = null, string target = null, string argument = null)
        {
            Dictionary<string, string> fields = Fields();
            // A null value in changes removes that field from the post rather than sending it
            // empty.
            if (changes != null) foreach (KeyValuePair<string, string> c in changes) if (c.Value == null) fields.Remove(c.Key); else fields[c.Key] = c.Value;
            // Both event fields are always sent, empty when not given, as a postback from a plain
            // submit sends them.
            fields["__EVENTTARGET"] = target ?? "";
            fields["__EVENTARGUMENT"] = argument ?? "";
            // The button is posted with the value x so that its name appears among the fields.
            if (button != null) fields[button] = "x";
            StringBuilder body = new StringBuilder();
            foreach (KeyValuePair<string, string> f in fields)
                body.Append(body.Length > 0 ? "&" : "").Append(HttpUtility.UrlEncode(f.Key)).Append("=").Append(HttpUtility.UrlEncode(f.Value));
            // Posts to the page's own URL, as the form's postback does.
            return host.Send(url, body.ToString(), url);
        }

        // posts back a link button or pager link: the target and argument of its __doPostBack call
        public Page Click(string linkText)
        {
            // The first pattern matches calls whose quotes are encoded as &#39;, and the second
            // matches literal quotes. The link text may follow nested tags, whitespace and one
            // &nbsp;, and it must end at a word boundary.
            Match m = Regex.Match(Html, "__doPostBack\\(&#39;([^&]*)&#39;,&#39;([^&]*)&#39;\\)\"[^>]*>(?:<[^>]*>)*\\s*(?:&nbsp;)?" + Regex.Escape(linkText) + "\\b");
            if (!m.Success) m = Regex.Match(Html, "__doPostBack\\('([^']*)','([^']*)'\\)\"?[^>]*>(?:<[^>]*>)*\\s*(?:&nbsp;)?" + Regex.Escape(linkText) + "\\b");
            if (!m.Success) throw new KeyNotFoundException(linkText);
            return Post(null, null, m.Groups[1].Value, m.Groups[2].Value);
        }

        // the texts of the grid's data rows, one string a row with cells joined by |
        public List<string> Rows(string part = "")
        {
            List<string> rows = new List<string>();
            // Picks the first table whose class starts with AELStable and whose id starts with
            // part. If nothing matches, the value is empty and the result is an empty list.
            Match table = Regex.Match(Html, "<table[^>]*class=\"AELStable[^>]*id=\"" + part + ".*?</table>", RegexOptions.Singleline);
            foreach (Match tr in Regex.Matches(table.Value, "<tr[^>]*>(.*?)</tr>", RegexOptions.Singleline))
            {
                // Header, group, pager, total and subtotal rows are skipped so that only item rows
                // remain.
                if (tr.Value.Contains("<th") || tr.Value.Contains("ms-gb") || tr.Value.Contains("AELSpager") || tr.Value.Contains("AELStotalrow") || tr.Value.Contains("AELSsubtotalrow")) continue;
                List<string> cells = new List<string>();
                foreach (Match td in Regex.Matches(tr.Groups[1].Value, "<td[^>]*>(.*?)</td>", RegexOptions.Singleline))
                    cells.Add(HttpUtility.HtmlDecode(Regex.Replace(td.Groups[1].Value, "<[^>]*>", "")).Trim());
                rows.Add(string.Join("|", cells.ToArray()));
            }
            return rows;
        }
    }
}
