/*
 * xUnit tests of the results grid on the shared example site: sorting, paging, grouping, totals
 * rows, CSV export and view switching. Sorting and paging post the GridView commands Sort$<field>
 * and Page$<n> with the grid as event target. Group headers are the ms-gb rows that
 * SPGridViewRow.Render writes, with the header text after an &nbsp;. Some tests start their own
 * SiteHost on edited site data and dispose it at the end of a using block.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace AEListSearch.Tests
{
    [Collection("site")]
    public class GridTests
    {
        readonly SiteHost host;
        public GridTests(ExampleSite site) { host = site.Host; }

        [Fact]
        public void HeaderClickSortsAscendingThenDescending()
        {
            // The first Sort$ on a column sorts ascending and a second one on the same column
            // sorts descending.
            Page page = host.Get("/default.aspx");
            Page asc = page.Post(null, null, "g_main$g_mainGridView", "Sort$Hire Date");
            Assert.Equal("George Grant", SearchTests.Names(asc)[0]);
            Page desc = asc.Post(null, null, "g_main$g_mainGridView", "Sort$Hire Date");
            Assert.Equal("Julia Jensen", SearchTests.Names(desc)[0]);
        }

        [Fact]
        public void PagesKeepTheSearchAndTheOrder()
        {
            Page page = host.Get("/default.aspx?pagesize=2");
            // The second text box is used here, so the Department value "Engineering" is its
            // search text.
            Page found = page.Post(new Dictionary<string, string> { { page.TextBoxes()[1], "Engineering" } }, "g_main$FilterButton");
            // Sorting twice gives descending order, and the search must survive both postbacks.
            Page desc = found.Post(null, null, "g_main$g_mainGridView", "Sort$Title").Post(null, null, "g_main$g_mainGridView", "Sort$Title");
            Assert.Equal(new[] { "Ian Irving", "Fiona Fisher" }, SearchTests.Names(desc).ToArray());
            Page second = desc.Post(null, null, "g_main$g_mainGridView", "Page$2");
            Assert.Equal(new[] { "Charles Carter", "Bob Baker" }, SearchTests.Names(second).ToArray());
            // Page 2 of 2 with pagesize=2 shows items 3 to 4 of the four found.
            Assert.Contains("2 of 4 items (3 - 4)", second.Html);
        }

        [Fact]
        public void GroupByShowsAHeaderAboveEachGroup()
        {
            Page page = host.Get("/default.aspx?pagesize=0&groupby=Department");
            // Singleline lets ".*?" run across line breaks from the ms-gb row to the header text.
            MatchCollection headers = Regex.Matches(page.Html, "class=\"ms-gb\".*?&nbsp;(.*?)</td>", RegexOptions.Singleline);
            Assert.Equal(5, headers.Count);
            // Headers read "column : value", and Engineering is the second of the five groups.
            Assert.Contains("Department : Engineering", headers[1].Groups[1].Value);
            Assert.Equal("Bob Baker", SearchTests.Names(page)[1]);
            // A group value holding "|" and ";" must appear whole in its header.
            string data = SiteHost.SiteData("aels-pipe.xml", "Status=\"Intern\"", "Status=\"Intern|x;abcdefghijklmnopqrstuvwxyz0123456789\"");
            using (SiteHost own = new SiteHost(data))
                Assert.Contains("Status : Intern|x;abcdefghijklmnopqrstuvwxyz0123456789", own.Get("/default.aspx?pagesize=0&groupby=Status").Html);
        }

        [Fact]
        public void NoDuplicatesShowsTheTopRowOfEachGroup()
        {
            // noduplicates leaves the first row of each Status group, three rows, and hides the
            // group headers with CSS.
            Page page = host.Get("/default.aspx?pagesize=0&groupby=Status&options=noduplicates=1");
            Assert.Equal(new[] { "Betty Brooks", "Hannah Hughes", "Alice Archer" }, SearchTests.Names(page).ToArray());
            Assert.Contains(".ms-gb {display:none}", page.Html);
        }

        [Fact]
        public void UnknownGroupByColumnShowsTheListUngrouped()
        {
            // An unknown groupby column is ignored, so the twelve rows show ungrouped and no data
            // error is written.
            Page page = host.Get("/default.aspx?pagesize=0&groupby=Nosuch");
            Assert.Equal(12, page.Rows().Count);
            Assert.DoesNotContain("GetData Error", page.Html);
        }

        [Fact]
        public void GroupHeadersShowApprovalStatusNames()
        {
            Page page = host.Get("/default.aspx?pagesize=0&groupby=Approval Status");
            // Approval Status headers show names such as Approved and Draft.
            Assert.Contains("Approval Status : Approved", page.Html);
            Assert.Contains("Approval Status : Draft", page.Html);
        }

        [Fact]
        public void TotalsRowSumsCountsAndAveragesTheShownRows()
        {
            Page sum = host.Get("/default.aspx?pagesize=0&options=sumcolumns=Salary=N0");
            // All whitespace is removed so that ".*", which does not cross line breaks, can reach
            // the total cell; N0 formats 573501 with group separators as 573,501.
            Assert.Matches("AELStotalrow.*>573,501<", Regex.Replace(sum.Html, "\\s", ""));
            Page count = host.Get("/default.aspx?pagesize=0&options=countcolumn=Title|totallabel=Count:");
            Assert.Contains("Count: 12", count.Html);
            Page avg = host.Get("/default.aspx?pagesize=0&template=Title;Salary&options=avgcolumn=Salary");
            // The average of the twelve salaries, 573501 / 12 = 47791.75, is shown rounded as
            // 47,792.
            Assert.Matches("AELStotalrow.*>47,792<", Regex.Replace(avg.Html, "\\s", ""));
            Assert.StartsWith("Alice Archer|108.8", avg.Rows()[0]);
        }

        [Fact]
        public void GroupTotalsAddUpToTheTotal()
        {
            // F0 writes subtotals without group separators, so "\d+" captures each one whole.
            Page page = host.Get("/default.aspx?pagesize=0&groupby=Department&options=sumcolumns=Salary=F0|grouptotals=1");
            MatchCollection subtotals = Regex.Matches(page.Html, "class=\"AELSsubtotalrow\".*?>(\\d+)</td>", RegexOptions.Singleline);
            // One subtotal row is expected per Department group, and they must add up to the grand
            // total.
            Assert.Equal(5, subtotals.Count);
            int total = 0;
            foreach (Match m in subtotals) total += int.Parse(m.Groups[1].Value);
            Assert.Equal(573501, total);
            Assert.Matches("AELStotalrow.*>573501<", Regex.Replace(page.Html, "\\s", ""));
        }

        [Fact]
        public void ExportDownloadsTheSearchedRowsAsCsv()
        {
            Page page = host.Get("/default.aspx");
            // Exporting returns the file in place of the page, so no <html> tag appears.
            Assert.DoesNotContain("<html>", page.Post(null, null, "g_main$g_mainExportButton").Html);
            Page found = page.Post(new Dictionary<string, string> { { page.TextBoxes()[1], "Sales" } }, "g_main$FilterButton");
            Page csv = found.Post(null, null, "g_main$g_mainExportButton");
            // The search is applied to the export: the three Sales rows plus a header make four
            // lines.
            Assert.StartsWith("text/csv", csv.ContentType);
            Assert.Contains("Employees.csv", csv.Disposition);
            // Lines are split on '\n' and trimmed, which also removes a trailing '\r'.
            string[] lines = csv.Html.Trim().Split('\n');
            Assert.Equal("Name,Department,Status,Skills,Manager,Salary,Hire Date,Active,Website,Email", lines[0].Trim());
            Assert.Equal(4, lines.Length);
            // Fields holding a comma, such as "Sales, SQL" and "$52,000", are quoted; Manager and
            // Website are written as their display text.
            Assert.Equal("Alice Archer,Sales,Permanent,\"Sales, SQL\",Carl Jones,\"$52,000\",3/15/2019,True,Alice's page,alice.archer@example.com", lines[1].Trim());
        }

        [Fact]
        public void ExportLeavesOutExcludedColumns()
        {
            // exportexclude drops Skills and Salary, and exportallrows exports all twelve rows, so
            // there are 13 lines with the header.
            Page csv = host.Get("/default.aspx?options=exportexclude=Skills;Salary|exportallrows=1").Post(null, null, "g_main$g_mainExportButton");
            string[] lines = csv.Html.Trim().Split('\n');
            Assert.Equal("Name,Department,Status,Manager,Hire Date,Active,Website,Email", lines[0].Trim());
            Assert.Equal(13, lines.Length);
        }

        [Fact]
        public void ViewDropdownAndTabsShowTheChosenView()
        {
            Page page = host.Get("/views.aspx");
            Assert.Equal(12, page.Rows().Count);
            string combo = page.Field("AELSviewcombo");
            // Picking a view in the dropdown applies its filter and sort: nine rows, with Julia
            // Jensen first.
            Page active = page.Post(new Dictionary<string, string> { { combo, "Active Staff" } }, null, combo);
            Assert.Equal(9, active.Rows().Count);
            Assert.Equal("Julia Jensen", SearchTests.Names(active)[0]);
            // A tab is chosen by posting the part's name with the argument "AELSTab_" plus the
            // view title.
            Page tab = host.Get("/tabs.aspx").Post(null, null, "g_tabs", "AELSTab_Active Staff");
            Assert.Equal(9, tab.Rows().Count);
            Page spfx = host.Get("/tabs.aspx?ifr=7&view=Active Staff;Bob's View|tabs");
            Assert.Contains("'AELSTab_Bob\\u0027s View');javascript:return false;\">Bob&#39;s View</td>", spfx.Html);
            string data = SiteHost.SiteData("aels-views.xml", "view title=\"Active Staff\"", "view title=\"Active Staff v.2\"");
            // The tab's CSS id drops the space and the dot of "Active Staff v.2".
            using (SiteHost own = new SiteHost(data))
                Assert.Contains("#AELStabg_tabs_ActiveStaffv2 A {color:red}", own.Get("/tabs.aspx?ifr=7&view=All Items;Active Staff v.2|tabs&tabview=Active Staff v.2&options=activetabtext=color:red").Html);
        }

        [Fact]
        public void ViewTabAndTabviewCountOnlyForThePartWithViews()
        {
            // tabs.aspx holds two parts: choosing a tab or a tabview filters only g_tabs, and
            // g_all keeps all twelve rows.
            Page tab = host.Get("/tabs.aspx").Post(null, null, "g_tabs", "AELSTab_Active Staff");
            Assert.Equal(12, tab.Rows("g_all").Count);
            Page query = host.Get("/tabs.aspx?tabview=Active%20Staff");
            Assert.Equal(9, query.Rows("g_tabs").Count);
            Assert.Equal(12, query.Rows("g_all").Count);
        }
    }
}
