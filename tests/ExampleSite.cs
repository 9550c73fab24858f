using System;
using Xunit;

namespace AEListSearch.Tests
{
    // One host with the example site for all tests of the collection.
    public sealed class ExampleSite : IDisposable
    {
        public readonly SiteHost Host = new SiteHost();
        /// <summary>
        /// xUnit disposes it after the last test of the collection.
        /// </summary>
        public void Dispose() { Host.Dispose(); }
    }

    [CollectionDefinition("site")]
    public sealed class SiteCollection : ICollectionFixture<ExampleSite> { }
}
