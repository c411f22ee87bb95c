/*
 * Checks how PersistentAssetStore.TryOpen treats the "current" and "previous" folders under the
 * assets path, and that it refuses asset and save paths that overlap. No test here prepares
 * anything, so the preparation delegate only throws.
 */
using Port.Prepare;

namespace Port.Tests.Prepare;

public sealed class AssetStoreTests : IDisposable
{
    private readonly string temp = Directory.CreateTempSubdirectory("assets-").FullName;

    public void Dispose() => Directory.Delete(temp, true);

    private PersistentAssetStore Store(string assets, string saves) =>
        new(Path.Combine(temp, assets), Path.Combine(temp, saves), (_, _, _, _) => throw new NotSupportedException());

    // A self-made set never verifies (it cannot carry the pinned identity), so these cover the
    // moves TryOpen makes before and after verification fails.
    private string Set(string name)
    {
        var directory = Directory.CreateDirectory(Path.Combine(temp, "assets", name)).FullName;
        // This is the smallest manifest: format 1 with an empty file list.
        File.WriteAllText(Path.Combine(directory, "asset-manifest.json"), "{\"Format\":1,\"Files\":[]}");
        return directory;
    }

    [Fact]
    public void TryOpenPromotesALonePreviousSet()
    {
        Set("previous");
        // TryOpen returns null because the set fails verification, yet the lone "previous" has
        // already been renamed to "current".
        Assert.Null(Store("assets", "saves").TryOpen());
        Assert.Equal(["current"], Directory.GetDirectories(Path.Combine(temp, "assets")).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(temp, "assets", "current", "asset-manifest.json")));
    }

    [Fact]
    public void TryOpenKeepsBothSetsInPlaceWhenTheBackupIsDamagedToo()
    {
        var current = Set("current");
        // The marker proves "current" was neither replaced by "previous" nor deleted.
        File.WriteAllText(Path.Combine(current, "marker"), "current");
        Set("previous");
        Assert.Null(Store("assets", "saves").TryOpen());
        // The names are sorted because GetDirectories gives no guaranteed order.
        Assert.Equal(["current", "previous"], Directory.GetDirectories(Path.Combine(temp, "assets")).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.True(File.Exists(Path.Combine(current, "marker")));
    }

    [Theory]
    [InlineData("assets", "assets", true)]
    [InlineData("assets", "assets/saves", true)]
    [InlineData("assets/inner", "assets", true)]
    [InlineData("assets", "assets-saves", false)]
    public void TryOpenRefusesOverlappingAssetAndSaveLocations(string assets, string saves, bool refused)
    {
        // Same path, saves inside assets and assets inside saves are all refused. "assets-saves"
        // only shares a name prefix, so it opens as an empty store and returns null.
        if (refused) Assert.Throws<ArgumentException>(() => Store(assets, saves).TryOpen());
        else Assert.Null(Store(assets, saves).TryOpen());
    }
}
