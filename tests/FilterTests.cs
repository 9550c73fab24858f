/*
 * xUnit tests of the search box's filter controls, all run against the one host that the "site"
 * collection shares. Each test builds a page address whose searchbox setting picks a kind of
 * control by its leading sign, as the test names show: @ for a dropdown, * for radio buttons, &
 * for a check box, $ for a query string value, # for a date box and % for a date range. It then
 * reads the control's choices or field name out of the HTML, posts a choice back and checks which
 * rows come back. Row names come from SearchTests.Names, so these tests depend on that helper's
 * row format.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace AEListSearch.Tests
{
    [Collection("site")]
    public class FilterTests
    {
        readonly SiteHost host;
        public FilterTests(ExampleSite site) { host = site.Host; }

        /// <summary>
        /// pagesize=0 makes the tests count all twelve rows of the example list instead of one
        /// page, as the 12-row asserts show; the setting is escaped, so "#Hire Date" becomes
        /// "%23Hire%20Date".
        /// </summary>
        static string Url(string searchbox)
        {
            return "/default.aspx?pagesize=0&searchbox=" + Uri.EscapeDataString(searchbox);
        }

        /// <summary>
        /// Every option of every dropdown on the page is returned in document order, keeping only
        /// the visible text (group 2), not the value; options whose text holds a '&lt;' are not
        /// matched.
        /// </summary>
        static List<string> Options(Page page)
        {
            List<string> options = new List<string>();
            foreach (Match m in Regex.Matches(page.Html, "<option[^>]*value=\"([^\"]*)\"[^>]*>([^<]*)</option>"))
                options.Add(m.Groups[2].Value);
            return options;
        }

        [Fact]
        public void DropdownListsTheColumnsValuesAndFiltersOnTheChoice()
        {
            Page page = host.Get(Url("@Department"));
            // The column's distinct values come back sorted, after a leading blank option that
            // means no filter.
            Assert.Equal(new[] { "", "Engineering", "Marketing", "Sales", "Support" }, Options(page).ToArray());
            string combo = page.Field("combo0");
            // The dropdown's name goes as the third argument, the control that causes the
            // postback, so the choice applies without the filter button.
            Page sales = page.Post(new Dictionary<string, string> { { combo, "Sales" } }, null, combo);
            Assert.Equal(new[] { "Alice Archer", "Edward Ellis", "Kevin King" }, SearchTests.Names(sales).ToArray());
            // Choosing the blank option again brings back all twelve rows.
            Assert.Equal(12, sales.Post(new Dictionary<string, string> { { combo, "" } }, null, combo).Rows().Count);
        }

        [Fact]
        public void IncludeListsAndOptionsShapeTheDropdown()
        {
            // An include list after "=" limits the options to the listed values with no blank
            // option, while a "+" entry is added ahead of the column's own values, after the
            // blank.
            Assert.Equal(new[] { "Contract", "Intern" }, Options(host.Get(Url("@Status=Contract,Intern"))).ToArray());
            Assert.Equal(new[] { "", "Yes", "Contract", "Intern", "Permanent" }, Options(host.Get(Url("@Status=+Yes"))).ToArray());
            // noblank drops the blank option and desc reverses the order.
            Assert.Equal(new[] { "Support", "Sales", "Marketing", "Engineering" }, Options(host.Get(Url("@Department/noblank/desc"))).ToArray());
            // empty= sets the text of the blank option.
            Assert.Equal(new[] { "(none)", "Contract", "Intern", "Permanent" }, Options(host.Get(Url("@Status/empty=(none)"))).ToArray());
            // With /date the values are ordered as dates: 11/20/2018 comes before 3/15/2019, where
            // text order would put "10/21/2019" first; only the first six are checked.
            Assert.Equal(new[] { "", "2/1/2018", "6/1/2018", "11/20/2018", "3/15/2019", "10/21/2019" }, Options(host.Get(Url("@Hire Date/date"))).GetRange(0, 6).ToArray());
        }

        [Fact]
        public void MultiValueColumnMatchesAnyOfItsChoices()
        {
            Page page = host.Get(Url("@Skills"));
            string combo = page.Field("combo0");
            // A row matches when any one of its several Skills is SQL, so five rows come back.
            Assert.Equal(5, page.Post(new Dictionary<string, string> { { combo, "SQL" } }, null, combo).Rows().Count);
        }

        [Fact]
        public void RadioButtonsCheckBoxAndQueryStringFilter()
        {
            Page page = host.Get(Url("*Status"));
            string radio = page.Field("radioo0");
            // RadioButtonList items post back under the list's name plus "$" and the item's index,
            // so radio + "$2" is the event target of one item.
            Assert.Equal(new[] { "Hannah Hughes", "Julia Jensen" }, SearchTests.Names(page.Post(new Dictionary<string, string> { { radio, "Intern" } }, null, radio + "$2")).ToArray());
            page = host.Get(Url("&Active"));
            // The check box is found by a name ending in "checkbox0", and "on" is the value a
            // browser sends for a ticked box that has no value of its own.
            string box = Regex.Match(page.Html, "name=\"([^\"]*checkbox0)\"").Groups[1].Value;
            Assert.Equal(9, page.Post(new Dictionary<string, string> { { box, "on" } }, null, box).Rows().Count);
            // "$Status=st" takes the filter value from the st parameter of the request, so no
            // postback is needed.
            Assert.Equal(3, host.Get(Url("$Status=st") + "&st=Contract").Rows().Count);
        }

        [Fact]
        public void DatePickerFiltersWithItsOperator()
        {
            // ">=" after the column name sets the date comparison, and the Title box that follows
            // makes the date box the first text box.
            Page page = host.Get(Url("#Hire Date>=;Title"));
            string date = page.TextBoxes()[0];
            Page found = page.Post(new Dictionary<string, string> { { date, "1/1/2023" } }, "g_main$FilterButton");
            Assert.Equal(new[] { "Fiona Fisher", "Hannah Hughes", "Julia Jensen" }, SearchTests.Names(found).ToArray());
            Assert.Equal(12, found.Post(new Dictionary<string, string> { { date, "" } }, "g_main$FilterButton").Rows().Count);
            // With no operator the date must match exactly: only one row was hired on 6/1/2018.
            page = host.Get(Url("#Hire Date;Title"));
            Assert.Equal(new[] { "Bob Baker" }, SearchTests.Names(page.Post(new Dictionary<string, string> { { page.TextBoxes()[0], "6/1/2018" } }, "g_main$FilterButton")).ToArray());
        }

        [Fact]
        public void DateRangeDropdownShowsTheRowsOfTheRange()
        {
            // The 2025-01-06 hire date is replaced with today's date, so Current Month holds a row
            // whatever day the test runs; the own host is disposed at the end of the using block.
            string data = SiteHost.SiteData("aels-range.xml", "HireDate=\"2025-01-06\"", "HireDate=\"" + DateTime.Today.ToString("yyyy-MM-dd") + "\"");
            using (SiteHost own = new SiteHost(data))
            {
                Page page = own.Get(Url("%Hire Date=All|{currentmonth}|{currentday};Title"));
                string combo = page.Field("daterangecombo0");
                // The range option's value is not its label, so it is read from the option whose
                // text is "Current Month".
                Page month = page.Post(new Dictionary<string, string> { { combo, Regex.Match(page.Html, "value=\"([^\"]*)\">Current Month").Groups[1].Value } }, "g_main$FilterButton");
                Assert.Equal(new[] { "Julia Jensen" }, SearchTests.Names(month).ToArray());
                Assert.Equal(12, month.Post(new Dictionary<string, string> { { combo, "" } }, "g_main$FilterButton").Rows().Count);
            }
        }

        [Fact]
        public void AZIndexShowsTheRowsBeginningWithTheLetter()
        {
            // pagesize=1 makes the pager visible after the letter filter: B matches two rows,
            // shown one per page.
            Page page = host.Get("/default.aspx?pagesize=1");
            Page b = page.Post(null, null, "g_main$B");
            Assert.Equal(new[] { "Betty Brooks" }, SearchTests.Names(b).ToArray());
            // The chosen letter is echoed in a paragraph; &nbsp; is turned into a space before the
            // check.
            Assert.Contains(">B </p>", b.Html.Replace("&nbsp;", " "));
            // Page$2 is the GridView's paging command, and the letter filter must survive it.
            Page next = b.Post(null, null, "g_main$g_mainGridView", "Page$2");
            Assert.Equal(new[] { "Bob Baker" }, SearchTests.Names(next).ToArray());
            // Posting the "[" link brings back all twelve rows, still one per page.
            Assert.Contains("1 of 12 items", next.Post(null, null, "g_main$[").Html);
        }

        [Fact]
        public void AZStylesStayInTheirAttributesAndHoverNeedsNoActiveStyle()
        {
            // The single quotes in the style are written as &#39; because the attribute is itself
            // quoted with single quotes.
            Assert.Contains("style='font-family:&#39;Segoe UI&#39;'>", host.Get("/default.aspx?azcolumn=" + Uri.EscapeDataString("Title/style=font-family:'Segoe UI'")).Html);
            // A hover style given without an active style must not raise the AZ filter's error,
            // and mouseout restores the default background.
            Page hover = host.Get("/default.aspx?azcolumn=Title/hoverstyle=red");
            Assert.DoesNotContain("AZ Filter Create Error", hover.Html);
            Assert.Contains(" onmouseover=\"this.style.background='red';\" onmouseout=\"this.style.background='#0072C6'\">&nbsp;A&nbsp;", hover.Html);
        }

        [Fact]
        public void AZClearLinkHasItsResetScript()
        {
            Page page = host.Get("/default.aspx?azcolumn=" + Uri.EscapeDataString("Title/clear=Clear"));
            // The reset function is not inline; it is looked for in the web resource scripts that
            // the page loads.
            Assert.Contains("resetAELSfilter();", page.Html);
            Assert.Contains("function resetAELSfilter(id)", SearchTests.Scripts(host, page));
        }
    }
}
