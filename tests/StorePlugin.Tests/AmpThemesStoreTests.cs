/*
 * Checks the AmpThemesStore as seen through the plug-in's API on a CompositeServerStatus host: the
 * store list, categories built from theme tags, browsing by tag, search, single entries and their
 * screenshots. The first test writes a theme with a broken info file into the themes folder. It
 * then takes the API from the restarted host, so the listing comes from a host that started with
 * that file in place. The second test checks that an empty search term is refused with an
 * exception.
 */
namespace StorePlugin.Tests;

public class AmpThemesStoreTests
{
    private const string Store = "AmpThemesStore";

    [Fact]
    public async Task ThemesAreBrowsedByTagSearchedAndShown()
    {
        var host = TestHost.Create("CompositeServerStatus");
        // A theme whose info file is cut short is left out; the others are still listed.
        string broken = Directory.CreateDirectory(Path.Combine(host.Dir, "WebRoot", "Themes", "AMPThemes", "Broken")).FullName;
        // The text ends without its closing brace.
        File.WriteAllText(Path.Combine(broken, "info.json"), "{ \"Name\": \"Broken\", \"Tags\": [\"Dark\"]");
        var api = host.Restart().Api;

        Assert.Equal([Store], api.GetAvailableStores().Select(s => s.Id));
        var categories = (await api.GetStoreCategories(Store)).ToDictionary(c => c.Id, c => c.IconName);
        // The keys are sorted before comparing, so the test does not depend on the order in which
        // categories are returned; "Untagged" appears alongside the real tags.
        Assert.Equal(["Contributor", "Dark", "Featured", "Light", "Minimal", "Official", "Retro", "Untagged"], categories.Keys.Order());
        Assert.Equal("moon_stars", categories["Dark"]);
        // The broken theme also claims the Dark tag but is not among these names.
        Assert.Equal(["Midnight", "Retro Terminal"], (await api.GetStoreEntriesForCategory(Store, "Dark")).Records.Select(e => e.Name).Order());
        Assert.Equal(["Sketch"], (await api.GetStoreEntriesForCategory(Store, "Untagged")).Records.Select(e => e.Name));
        Assert.Equal(["Daylight"], (await api.SearchStore(Store, "bright")).Records.Select(e => e.Name));
        var midnight = (await api.GetStoreEntry(Store, "Midnight"))!;
        // Screenshot links point under /theme/<name>/ on the host itself; a theme without a
        // preview gives an empty list.
        Assert.Equal(["/theme/Midnight/preview.png"], midnight.ScreenshotUrls);
        Assert.Equal(("1.2", "CaldaNix"), (midnight.Version, midnight.AuthorName));
        Assert.Empty((await api.GetStoreEntry(Store, "Daylight"))!.ScreenshotUrls);
    }

    [Fact]
    public async Task AnEmptySearchTermIsRefused()
    {
        var api = TestHost.Create("CompositeServerStatus").Api;

        // The empty term must fail with ArgumentException rather than return every theme.
        await Assert.ThrowsAsync<ArgumentException>(() => api.SearchStore(Store, ""));
    }
}
