using System.Collections.Generic;
using Xunit;

namespace AEListSearch.Tests
{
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
            List<string> rows = page.Rows();
            Assert.Equal(5, rows.Count);
            Assert.Equal("Alice Archer|Sales|Permanent|Sales, SQL|Carl Jones|$52,000|3/15/2019|True|Alice's page|alice.archer@example.com", rows[0]);
            Assert.Contains("<a href='http://alice.example.com'>", page.Html);
            Assert.Contains("<a href='mailto:alice.archer@example.com'>", page.Html);
            Assert.Contains("5 of 12 items (1 - 5)", page.Html);
        }
    }
}
