/*
 * Checks the states of the static catalog hash table. After a clear, an Update with an empty
 * dictionary creates a table that has no entries, and only then are Updates with entries accepted.
 * Null arguments are refused.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Torritix.Obviria.Storage.Tests
{
    public sealed class CatalogHashDataOperationsTests
    {
        [Fact]
        public void Update_NeedsPriorResetExceptForEmptyTable()
        {
            // The table is static and other test classes fill it, so this test clears it first.
            CatalogHashDataOperations.Clear();

            Assert.True(CatalogHashDataOperations.IsEmpty);
            Assert.Throws<InvalidOperationException>(() => CatalogHashDataOperations.Update(new Dictionary<string, string> { { "/a.xml", "hash" } }));

            CatalogHashDataOperations.Update(new Dictionary<string, string>());

            // IsEmpty means there is no table at all, not a table without entries.
            Assert.False(CatalogHashDataOperations.IsEmpty);
            Assert.Empty(CatalogHashDataOperations.Get().CatalogHashValues);

            CatalogHashDataOperations.Update(new Dictionary<string, string> { { "/a.xml", "hash" } });

            Assert.Equal("hash", CatalogHashDataOperations.Get().CatalogHashValues["/a.xml"]);
            Assert.Throws<ArgumentNullException>(() => CatalogHashDataOperations.Update(null));
            Assert.Throws<ArgumentNullException>(() => CatalogHashDataOperations.Reset(null));
        }
    }
}
