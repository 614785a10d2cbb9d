using Xunit.Abstractions;

[assembly: TestCollectionOrderer("Tests.ByName", "Tests")]

namespace Tests;

/// <summary>Runs CatalogueTests first, so that it fills the site's cache of the most played games, then the others by name.</summary>
public class ByName : ITestCollectionOrderer
{
    /// <summary>
    /// Ordinal keeps the order culture-independent; CatalogueTests is recognized by its name's
    /// suffix.
    /// </summary>
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName.EndsWith(".CatalogueTests") ? 0 : 1).ThenBy(c => c.DisplayName, StringComparer.Ordinal);
}
