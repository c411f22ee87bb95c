/*
 * Drives AssetImportFlow.RunAsync through ScriptedUi, which answers as both the view and the file
 * picker. Each test checks the returned outcome, the order of logged dialog calls and what reached
 * disk. Every test gets its own temporary folder, which Dispose removes recursively. Its store has
 * a preparation delegate that throws, so the paths exercised here end at or before the pin check.
 */
using System.IO.Compression;
using Port.Host;
using Port.Prepare;

namespace Port.Tests.Host;

public sealed class AssetImportFlowTests : IDisposable
{
    private readonly string temp = Directory.CreateTempSubdirectory("flow-").FullName;
    private readonly ScriptedUi ui = new();

    public void Dispose() => Directory.Delete(temp, true);

    // Preparation lies past the pin, so reaching it fails the test.
    private PersistentAssetStore Store() =>
        new(Path.Combine(temp, "assets"), Path.Combine(temp, "saves"), (_, _, _, _) => throw new InvalidOperationException("preparation ran past the pin"));

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task NothingChosenReturnsUnchangedWithoutAPicker(bool cancelled)
    {
        // A null choice means the dialog was cancelled, and four false or null fields mean nothing
        // was selected; both must finish without any picker call, hence the empty log.
        ui.Choices.Enqueue(cancelled ? null : new(false, false, null, false));
        Assert.Equal(new AssetImportOutcome(null, false), await AssetImportFlow.RunAsync(Store(), ui, ui));
        Assert.Empty(ui.Log);
    }

    [Fact]
    public async Task CancelledPickLeavesTheStoreAndReportsItUnchanged()
    {
        // This asks for normal art of kind i-maed-360 and for viking art. The first pick answers
        // the normal request with a path that never exists, and the null answers the viking
        // request. The flow then stops before the store creates its folder.
        ui.Choices.Enqueue(new(false, true, "i-maed-360", true));
        ui.Picks.Enqueue(Path.Combine(temp, "normal.pkg"));
        ui.Picks.Enqueue(null);
        Assert.Equal(new AssetImportOutcome(null, false), await AssetImportFlow.RunAsync(Store(), ui, ui));
        Assert.Equal(["art i-maed-360", "art time-viking-360"], ui.Log);
        Assert.False(Directory.Exists(Path.Combine(temp, "assets")));
    }

    [Fact]
    public async Task SelfMadePackageIsRefusedAtThePin()
    {
        var xap = Path.Combine(temp, "self-made.xap");
        // A zip holding only ZombiesWP7.dll is readable but cannot match the pinned identity, so
        // preparation throws before any confirm, progress or error is logged.
        using (var zip = ZipFile.Open(xap, ZipArchiveMode.Create)) zip.CreateEntry("ZombiesWP7.dll");
        ui.Choices.Enqueue(new(true, false, null, false));
        ui.Picks.Enqueue(xap);
        await Assert.ThrowsAsync<PreparationException>(() => AssetImportFlow.RunAsync(Store(), ui, ui));
        Assert.Equal(["xap"], ui.Log);
        Assert.False(Directory.Exists(Path.Combine(temp, "assets", "current")));
    }

    // Answers come from the queues; an unscripted call throws. Picks, confirms and progress are logged.
    private sealed class ScriptedUi : IAssetImportView, IGameFilePicker
    {
        public readonly Queue<ImportChoices?> Choices = new();
        public readonly Queue<string?> Picks = new();
        public readonly List<string> Log = [];
        public Task<ImportChoices?> ChooseAsync(bool hasValidInstall, CancellationToken cancellationToken) => Task.FromResult(Choices.Dequeue());
        /// <summary>
        /// This always declines, so a flow that reached confirmation would log "confirm" and go no
        /// further.
        /// </summary>
        public Task<bool> ConfirmAsync(AssetImportPreview preview, CancellationToken cancellationToken) { Log.Add("confirm"); return Task.FromResult(false); }
        public void Progress(string stage) => Log.Add("progress " + stage);
        public void Error(string message) => Log.Add("error " + message);
        public Task<string?> PickGamePackageAsync(CancellationToken cancellationToken) { Log.Add("xap"); return Task.FromResult(Picks.Dequeue()); }
        public Task<string?> PickOptionalArtAsync(string sourceKind, CancellationToken cancellationToken) { Log.Add("art " + sourceKind); return Task.FromResult(Picks.Dequeue()); }
    }
}
