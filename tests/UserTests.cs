/*
 * Checks site behaviour that depends on connections between parts, on edit mode and on the
 * requesting user. It covers filtering a consumer part from a provider selection or a query value,
 * the template editor, the author links for adding, printing and mailing, and what a user with
 * fewer permissions sees. Most tests use the shared host, while those that need another user or
 * altered data start their own SiteHost and dispose of it when done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace AEListSearch.Tests
{
    [Collection("site")]
    public class UserTests
    {
        readonly SiteHost host;
        public UserTests(ExampleSite site) { host = site.Host; }

        [Fact]
        public void ConnectedConsumersShowTheProvidersValue()
        {
            Page page = host.Get("/connect.aspx");
            // Before any selection, the consumer part shows all twelve items.
            Assert.Equal(12, page.Rows("g_consumer").Count);
            // Posts the provider's __doPostBack target with a select argument, as clicking its
            // select link does. The consumer then shows only the matching items, and the provider
            // offers links for the other values.
            Page selected = page.Post(null, null, "g_provider", "AELSSelect_Engineering");
            Assert.Equal(new[] { "Bob Baker|Engineering", "Charles Carter|Engineering", "Fiona Fisher|Engineering", "Ian Irving|Engineering" }, selected.Rows("g_consumer").ToArray());
            Assert.Contains("__doPostBack('g_provider','AELSSelect_Sales')", selected.Html);
            // The field connection takes its value from the status query parameter.
            Assert.Equal(new[] { "Hannah Hughes|Intern", "Julia Jensen|Intern" }, host.Get("/connect.aspx?status=Intern").Rows("g_field").ToArray());
        }

        [Fact]
        public void FieldConnectionTakesAYesNoValue()
        {
            // The Yes/No field accepts the words No and Yes. The three No rows plus the nine Yes
            // rows make up the twelve items.
            Assert.Equal(new[] { "Charles Carter|False", "George Grant|False", "Kevin King|False" }, host.Get("/connect.aspx?active=No").Rows("g_activity").ToArray());
            Assert.Equal(9, host.Get("/connect.aspx?active=Yes").Rows("g_activity").Count);
        }

        [Fact]
        public void EditModeShowsTheEditorPartAndHidesTheSearchButton()
        {
            // DisplayMode=Design renders the tool pane with the part's editor and leaves out the
            // search button, which a normal request still has.
            Page page = host.Get("/default.aspx?DisplayMode=Design");
            Assert.Contains("ms-ToolPaneOuter", page.Html);
            Assert.Contains("ALTEVEL List Search Web Part", page.Html);
            Assert.Contains("Version 2.3.38", page.Html);
            Assert.DoesNotContain("g_main$FilterButton", page.Html);
            Assert.Contains("g_main$FilterButton", host.Get("/default.aspx").Html);
        }

        [Fact]
        public void TemplateEditorSavesTheNewTemplate()
        {
            string target = "ctl00$m$g_9e53b597_b17e_4e20_bcef_ac36959260ac$g_9e53b597_b17e_4e20_bcef_ac36959260acTemplate";
            Page page = host.Get("/default.aspx");
            Assert.Contains("Edit Template..</a>", page.Html);
            try
            {
                // The argument is the part's prefix followed by the template, with entries
                // separated by ; and a line break. The last entry is right-aligned with format C0,
                // so the salary reads as whole currency.
                Page saved = page.Post(null, null, target, "AELSg_main" + "Title|Name;\r\nDepartment;\r\n>Salary=C0");
                Assert.DoesNotContain("CreateChildControls Error", saved.Html);
                Assert.Equal("Alice Archer|Sales|$52,000", host.Get("/default.aspx").Rows()[0]);
            }
            finally
            {
                // The saved template is stored in personalization.xml. Deleting it in finally
                // keeps later tests on the shared host seeing the default columns, even if an
                // assertion fails.
                File.Delete(Path.Combine(SiteHost.Root, "stubs", "site", "App_Data", "personalization.xml"));
            }
        }

        [Fact]
        public void AuthorLinksPrintAndMailForTheAuthor()
        {
            // The options joined by | (openlist, mail, mailsubject and mailgroup) turn on the
            // author links checked below.
            Page page = host.Get("/default.aspx?addnewitem=1&options=openlist=Open list|mail=Email|mailsubject=Team|mailgroup=Mail Senders");
            // The new-item link carries the current page's URL, encoded, as its Source so that the
            // form returns here.
            Assert.Contains("href='/Lists/Employees/NewForm.aspx?Source=http%3a%2f%2f127.0.0.1%3a", page.Html);
            Assert.Contains("Add new item</a>", page.Html);
            Assert.Contains("url:'/Lists/Employees/AllItems.aspx'", page.Html);
            Assert.Contains("href='javascript:printListSearch", page.Html);
            Assert.Matches("function printListSearch\\d+\\(wpid\\)", page.Html);
            // The mail link lists the items' addresses separated by ;, followed by the subject.
            Assert.Contains("<a href='mailto:alice.archer@example.com;betty.brooks@example.com;bob.baker@example.com;", page.Html);
            Assert.Contains(";kevin.king@example.com?subject=Team'", page.Html);
        }

        [Fact]
        public void EachMailButtonStartsFromTheRecipients()
        {
            // mailbutton and mailsubject give parallel lists separated by ;. Both links end with
            // the same last recipient and their own subject, so the second button's list does not
            // continue from the first.
            Page page = host.Get("/default.aspx?options=mail=Email|mailbutton=A;B|mailsubject=S1;S2");
            Assert.Contains(";kevin.king@example.com?subject=S1'", page.Html);
            Assert.Contains(";kevin.king@example.com?subject=S2'", page.Html);
            // A copy of the data with one address changed runs in its own host, which checks that
            // the recipients are read from the items.
            string data = SiteHost.SiteData("aels-mail.xml", "alice.archer@example.com", "alice.archer@customer.example");
            using (SiteHost own = new SiteHost(data))
                Assert.Contains("mailto:alice.archer@customer.example;", own.Get("/default.aspx?options=mail=Email|mailbutton=Ask/form;Mail").Html);
        }

        [Fact]
        public void MailButtonsCarryTheQueryValuesEncoded()
        {
            // {subj} is replaced by the subj query value. The mailto link percent-encodes it,
            // while the form button's URL uses query encoding with + for a space.
            Page page = host.Get("/default.aspx?options=mail=Email|mailbutton=Mail;Ask/form|mailsubject={subj}&subj=Bob's list");
            Assert.Contains(";kevin.king@example.com?subject=Bob%27s%20list'", page.Html);
            Assert.Contains("&subj=Bob%27s+list', title:'Ask'", page.Html);
        }

        [Fact]
        public void ReaderGetsNoAuthorLinksAndNonMemberNoMailLink()
        {
            string url = "/default.aspx?addnewitem=1&options=mail=Email|mailgroup=Mail Senders";
            // This host runs as user 4 through SPSTUB_USER. That user still sees five rows but
            // gets neither the author links nor the mail link.
            using (SiteHost reader = new SiteHost(null, "4"))
            {
                Page page = reader.Get(url);
                Assert.Equal(5, page.Rows().Count);
                Assert.DoesNotContain("Add new item", page.Html);
                Assert.DoesNotContain("mailto:alice.archer@example.com;", page.Html);
                Assert.DoesNotContain("Edit Template", page.Html);
            }
        }

        [Fact]
        public void ApplySecurityShowsNothingWithoutReadPermission()
        {
            // Replaces user 4's permission entry so that the user lacks ViewListItems. The page
            // then writes neither a grid nor any item values.
            string data = SiteHost.SiteData("aels-noread.xml", "<permission user=\"4\" permissions=\"ViewListItems\"/>", "<permission user=\"4\" permissions=\"Open\"/>");
            using (SiteHost reader = new SiteHost(data, "4"))
            {
                Page page = reader.Get("/default.aspx");
                Assert.DoesNotContain("AELStable", page.Html);
                Assert.DoesNotContain("Alice Archer", page.Html);
            }
        }
    }
}
