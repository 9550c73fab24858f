/*
 * xUnit tests of the text search boxes on the shared example site. They check AND matching across
 * boxes, the column operators and types given in the searchbox setting, the orfilter and
 * andfirst/andlast options, mandatory and nocaml boxes, and the reset button script. Scripts and
 * Names are shared helpers that FilterTests and GridTests also use.
 */
using System.Collections.Generic;
using Xunit;

namespace AEListSearch.Tests
{
    [Collection("site")]
    public class SearchTests
    {
        readonly SiteHost host;
        public SearchTests(ExampleSite site) { host = site.Host; }

        static Dictionary<string, string> Set(string name, string value)
        {
            return new Dictionary<string, string> { { name, value } };
        }

        [Fact]
        public void SearchShowsRowsContainingTheTextOfAllBoxes()
        {
            // Without settings, default.aspx shows one box per column in its template, Title first
            // and Department second, as the posted values show.
            Page page = host.Get("/default.aspx");
            List<string> boxes = page.TextBoxes();
            // Both boxes must match as case-insensitive substrings: "b" in the name and "eng" in
            // the department leave only Bob Baker.
            Page found = page.Post(new Dictionary<string, string> { { boxes[0], "b" }, { boxes[1], "eng" } }, "g_main$FilterButton");
            Assert.Equal(new[] { "Bob Baker" }, Names(found));
            Assert.Contains("1 of 1 items", found.Html);
            Page all = found.Post(new Dictionary<string, string> { { boxes[0], "" }, { boxes[1], "" } }, "g_main$FilterButton");
            // With the boxes cleared, the unfiltered page shows its first five of the twelve rows.
            Assert.Contains("5 of 12 items", all.Html);
        }

        /// <summary>
        /// The expected value is either names joined by ";" or a row count; a single name that
        /// began with a digit would be read as a count.
        /// </summary>
        [Theory]
        [InlineData("Age>=", "45", "Charles Carter;George Grant;Kevin King")]
        [InlineData("Age<", "25", "Hannah Hughes;Julia Jensen")]
        [InlineData("Age<>", "34", "11")]
        [InlineData("Title==", "Ian Irving", "Ian Irving")]
        [InlineData("Title*", "B", "Betty Brooks;Bob Baker")]
        [InlineData("Department/lookup", "Support", "Betty Brooks;George Grant")]
        [InlineData("Salary>/number", "60000", "Bob Baker;Charles Carter;Ian Irving")]
        public void OperatorFiltersCompareByTheColumnsType(string filter, string text, string expected)
        {
            Page page = host.Get("/default.aspx?pagesize=0&searchbox=" + System.Uri.EscapeDataString(filter));
            Page found = page.Post(Set(page.TextBoxes()[0], text), "g_main$FilterButton");
            List<string> names = Names(found);
            if (expected.Contains(";") || !char.IsDigit(expected[0])) Assert.Equal(expected.Split(';'), names.ToArray());
            else Assert.Equal(int.Parse(expected), names.Count);
        }

        [Fact]
        public void OrFilterJoinsTheBoxesWithOr()
        {
            // orfilter joins the boxes with OR: "Ian" in the first box or Marketing in the second.
            Page page = host.Get("/default.aspx?pagesize=0&options=orfilter=1");
            List<string> boxes = page.TextBoxes();
            Page found = page.Post(new Dictionary<string, string> { { boxes[0], "Ian" }, { boxes[1], "Marketing" } }, "g_main$FilterButton");
            Assert.Equal(new[] { "Diana Dorsey", "Hannah Hughes", "Ian Irving" }, Names(found).ToArray());
        }

        [Fact]
        public void AndFirstAndAndLastFilterAndTheirBoxOnlyWhenItIsFilled()
        {
            // The URL ends with "|" so that each test can append one more option.
            string url = "/default.aspx?pagesize=0&searchbox=" + System.Uri.EscapeDataString("Status;Title;Department") + "&options=orfilter=1|";
            Page page = host.Get(url + "andfirstfilter=1");
            List<string> boxes = page.TextBoxes();
            // With the first box empty, andfirstfilter leaves the first box out and the rest are
            // ORed: Ali or Marketing gives three rows.
            Assert.Equal(new[] { "Alice Archer", "Diana Dorsey", "Hannah Hughes" }, Names(page.Post(new Dictionary<string, string> { { boxes[1], "Ali" }, { boxes[2], "Marketing" } }, "g_main$FilterButton")).ToArray());
            // Once filled, the first box is ANDed: Contract and (Ali or Marketing) leaves Diana
            // Dorsey.
            Assert.Equal(new[] { "Diana Dorsey" }, Names(page.Post(new Dictionary<string, string> { { boxes[0], "Contract" }, { boxes[1], "Ali" }, { boxes[2], "Marketing" } }, "g_main$FilterButton")).ToArray());
            page = host.Get(url + "andlastfilter=1");
            // The box names of the first page are reused; with the last box empty, andlastfilter
            // leaves it out, so Contract or Ali gives four rows.
            Assert.Equal(new[] { "Alice Archer", "Betty Brooks", "Diana Dorsey", "George Grant" }, Names(page.Post(new Dictionary<string, string> { { boxes[0], "Contract" }, { boxes[1], "Ali" } }, "g_main$FilterButton")).ToArray());
        }

        [Fact]
        public void MandatoryFilterShowsNoRowsUntilFilled()
        {
            Page page = host.Get("/default.aspx?pagesize=0&searchbox=Title/mandatory");
            // A mandatory box shows no rows until it holds text.
            Assert.Empty(page.Rows());
            Assert.Single(page.Post(Set(page.TextBoxes()[0], "king"), "g_main$FilterButton").Rows());
        }

        [Fact]
        public void NoCamlFilterFiltersAfterTheQuery()
        {
            Page page = host.Get("/default.aspx?pagesize=0&searchbox=Manager/nocaml");
            // nocaml filters Manager after the query, and the match ignores case: "ann" is found
            // in four rows.
            Assert.Equal(4, page.Post(Set(page.TextBoxes()[0], "ann"), "g_main$FilterButton").Rows().Count);
            page = host.Get("/default.aspx?pagesize=0&template=Title&searchbox=Manager/nocaml");
            // The filter still applies when Manager is not a shown column of the template.
            Assert.Equal(new[] { "Alice Archer", "Bob Baker", "Edward Ellis", "Julia Jensen" }, Names(page.Post(Set(page.TextBoxes()[0], "Carl"), "g_main$FilterButton")).ToArray());
        }

        [Fact]
        public void ResetButtonScriptIsServed()
        {
            Page page = host.Get("/default.aspx?options=resetbutton=Reset");
            // The reset button calls resetAELSfilter with the part's id, and its function comes
            // from a loaded script.
            Assert.Contains("onclick='resetAELSfilter(\"g_main\")'", page.Html);
            Assert.Contains("function resetAELSfilter(id)", Scripts(host, page));
            // An apostrophe in the button text is written as &#39; inside the single-quoted value.
            Assert.Contains("value='Don&#39;t filter'", host.Get("/default.aspx?options=resetbutton=Don't filter").Html);
        }

        // the scripts that the page loads from web resources
        internal static string Scripts(SiteHost host, Page page)
        {
            // Each WebResource.axd address is HTML-decoded before it is fetched, since the page
            // writes its & as &amp;; the scripts' texts are joined in page order.
            string scripts = "";
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(page.Html, "src=\"(/WebResource.axd[^\"]*)\""))
                scripts += host.Get(System.Web.HttpUtility.HtmlDecode(m.Groups[1].Value)).Html;
            return scripts;
        }

        internal static List<string> Names(Page page)
        {
            // The first "|"-separated cell of each row holds the name, so the returned list keeps
            // the rows' shown order.
            List<string> names = new List<string>();
            foreach (string row in page.Rows()) names.Add(row.Split('|')[0]);
            return names;
        }
    }
}
