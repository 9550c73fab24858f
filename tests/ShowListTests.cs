/*
 * Drives the list page of the shared example site through HTTP requests and checks the rendered
 * HTML. It covers grid columns and cell values, how query and item values are encoded, folder
 * navigation in a document library, the card layout, searching before anything is shown, query
 * options and tracing. Each test fetches pages through the fixture's SiteHost and reads item rows
 * with Page.Rows or with the Names helper of SearchTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace AEListSearch.Tests
{
    /// <summary>
    /// Tests in the "site" collection share one ExampleSite fixture, so every request here goes to
    /// the same running host and xUnit runs these tests one after another. Anything a test writes,
    /// such as files, stays in place for the others unless the test removes it.
    /// </summary>
    [Collection("site")]
    public class ShowListTests
    {
        readonly SiteHost host;
        public ShowListTests(ExampleSite site) { host = site.Host; }

        [Fact]
        public void ShowsTheListWithTheTemplatesColumnsAndCleanValues()
        {
            Page page = host.Get("/default.aspx");
            Assert.Contains(">Name</a></th>", page.Html);
            // Rows joins each data row's cell texts with |. The default page holds five of the
            // twelve items, which the pager text checked below also states.
            List<string> rows = page.Rows();
            Assert.Equal(5, rows.Count);
            Assert.Equal("Alice Archer|Sales|Permanent|Sales, SQL|Carl Jones|$52,000|3/15/2019|True|Alice's page|alice.archer@example.com", rows[0]);
            Assert.Contains("<a href='http://alice.example.com'>", page.Html);
            Assert.Contains("<a href='mailto:alice.archer@example.com'>", page.Html);
            Assert.Contains("5 of 12 items (1 - 5)", page.Html);
        }
    
        [Fact]
        public void QueryAndItemValuesStayTextInTheMarkup()
        {
            Assert.Contains(">Status: Sales &amp; Support</p>", host.Get("/connect.aspx?status=Sales%20%26%20Support").Html);
            Assert.Contains("'>Intern</p>", host.Get("/default.aspx?options=breadcrumbs=dept;status&status=Intern").Html);
            // With the breadcrumbs option naming dept and status, the two query values are joined
            // by &nbsp;&raquo;&nbsp; in that order.
            Assert.Contains("'>R&amp;D&nbsp;&raquo;&nbsp;Intern</p>", host.Get("/default.aspx?options=breadcrumbs=dept;status&dept=R%26D&status=Intern").Html);
            Assert.Contains("location.href = '/default.aspx?ifr=7&q=Bob\\u0027s';", host.Get("/default.aspx?ifr=7&q=Bob's").Html);
            // pagesize=0 shows every item, so items beyond the first page are rendered too.
            Assert.Contains("<a href='http://diana.example.com/diana&#39;s-blog'>", host.Get("/default.aspx?pagesize=0").Html);
        }

        [Fact]
        public void AlignmentPrefixOfTheFirstColumnIsNotPartOfItsName()
        {
            // A leading > in a template entry right-aligns that column. The header must still read
            // Title, and the first cell must carry align="right".
            Page page = host.Get("/default.aspx?template=" + Uri.EscapeDataString(">Title;Department"));
            Assert.Contains(">Title</a></th>", page.Html);
            Assert.Contains("<td align=\"right\">Alice Archer</td>", page.Html);
        }

        [Fact]
        public void ApprovalStatusShowsItsName()
        {
            // Only the first two rows are compared, so this checks how the approval field's value
            // is written, not how many rows there are.
            List<string> rows = host.Get("/default.aspx?template=" + Uri.EscapeDataString("Title;Approval Status")).Rows();
            Assert.Equal(new[] { "Alice Archer|Approved", "Betty Brooks|Pending" }, rows.GetRange(0, 2).ToArray());
        }

        [Fact]
        public void LibraryFoldersLinkIntoTheFolderWithABreadcrumb()
        {
            Page root = host.Get("/docs.aspx");
            Assert.Equal(new[] { "Handbook.pdf", "Policy.docx", "Reports" }, SearchTests.Names(root).ToArray());
            Assert.Contains("<a href='http://127.0.0.1:", root.Html);
            Assert.Contains("/Shared%20Documents/Handbook.pdf'>Handbook.pdf</a>", root.Html);
            // The folder link is taken from the root page's own markup, so the test follows the
            // URL the part actually wrote. The folder path travels in the AELSfolderg_docs query
            // parameter.
            Page reports = host.Get(Regex.Match(root.Html, "<a href='(/docs.aspx\\?AELSfolderg_docs=Reports)'>").Groups[1].Value);
            Assert.Equal(new[] { "Archive", "Q1 Report.docx", "Q2 Report.xlsx" }, SearchTests.Names(reports).ToArray());
            Assert.Contains("<a href='/docs.aspx'>Root</a>&nbsp;&raquo;&nbsp;Reports</p>", reports.Html);
            // A nested folder is addressed by its path from the library root, with / between
            // levels.
            Assert.Equal(new[] { "2023 Report.pdf" }, SearchTests.Names(host.Get("/docs.aspx?AELSfolderg_docs=Reports/Archive")).ToArray());
        }

        [Fact]
        public void CardsLayoutWritesACardAnItem()
        {
            Page page = host.Get("/default.aspx?style=Cards&pagesize=0");
            // With pagesize=0 each of the twelve items gets a card, and no grid table is written
            // at all.
            Assert.Equal(12, Regex.Matches(page.Html, "<div class=AELScard>").Count);
            Assert.Contains("<div class=AELScardcaption>Department</div><div class=AELScardfield>Sales</div>", page.Html);
            Assert.DoesNotContain("class=\"AELStable", page.Html);
        }

        [Fact]
        public void CardsLinkTheirFieldsAsTheGridDoes()
        {
            // Cards use the same links as grid cells. With detailview=Title the title points to
            // the item's display form, and document names point to the file.
            Assert.Contains("<div class=AELScardfield><a href='/Lists/Employees/DispForm.aspx?ID=1'>Alice Archer</a></div>", host.Get("/default.aspx?style=Cards&detailview=Title").Html);
            Assert.Contains("/Shared%20Documents/Handbook.pdf'>Handbook.pdf</a></div>", host.Get("/docs.aspx?style=Folders").Html);
        }

        [Fact]
        public void ShowAllFalseShowsNoRowsBeforeASearch()
        {
            // With showall=0 no grid is written until a search is made. Posting "Sales" in the
            // second text box (in page order) together with the filter button's name returns three
            // rows.
            Page page = host.Get("/default.aspx?showall=0");
            Assert.DoesNotContain("AELStable", page.Html);
            Assert.Equal(3, page.Post(new Dictionary<string, string> { { page.TextBoxes()[1], "Sales" } }, "g_main$FilterButton").Rows().Count);
        }

        [Fact]
        public void CamlOptionWithPageFieldValueAndRowLimitNarrowTheQuery()
        {
            // [PageFieldValue:PageDepartment] is filled from the hosting page's field. On
            // default.aspx it narrows the list to three items, while on views.aspx the query runs
            // without an error and returns no rows.
            string caml = "<Eq><FieldRef Name='Department'/><Value Type='Lookup'>[PageFieldValue:PageDepartment]</Value></Eq>";
            Assert.Equal(new[] { "Alice Archer", "Edward Ellis", "Kevin King" }, SearchTests.Names(host.Get("/default.aspx?options=caml=" + Uri.EscapeDataString(caml))).ToArray());
            // rowlimit caps the number of items fetched, here at two rows.
            Assert.Equal(2, host.Get("/default.aspx?options=rowlimit=2").Rows().Count);
            Page rnd = host.Get("/views.aspx?options=caml=" + Uri.EscapeDataString(caml));
            Assert.DoesNotContain("Error", rnd.Html);
            Assert.Empty(rnd.Rows());
        }

        [Fact]
        public void DetailColumnLinksToTheItemsDisplayForm()
        {
            Assert.Contains("<a href='/Lists/Employees/DispForm.aspx?ID=1'>Alice Archer</a>", host.Get("/default.aspx?detailview=Title").Html);
        }

        [Fact]
        public void TraceShowsTheDebugLogAndLogWritesItsFile()
        {
            // The log file is deleted before the request so the assertion reads only what this
            // request wrote, and deleted again afterwards so later tests do not find it.
            string log = Path.Combine(SiteHost.Root, "stubs", "site", "\\_layouts\\aelog.txt");
            File.Delete(log);
            // Options are separated by |. trace=1 renders the debug list into the page, and log=1
            // writes entries to the file.
            Page page = host.Get("/default.aspx?options=trace=1|log=1");
            Assert.Contains("<li><b>GETDATA</b>", page.Html);
            Assert.Contains("<li>CAML=", page.Html);
            Assert.Contains("GetData Employees: 12 items", File.ReadAllText(log));
            File.Delete(log);
        }
    }
}
