using Port.Prepare;

namespace Port.Host;

public sealed record ImportChoices(
    bool ReplacePhone,
    bool ReplaceNormal,
    string? NormalKind,
    bool ReplaceViking);

public sealed record AssetImportOutcome(ActiveAssetSet? Active, bool Changed);

public static class AssetImportFlow
{
    public static async Task<AssetImportOutcome> RunAsync(
        PersistentAssetStore store,
        IGameFilePicker picker,
        IAssetImportView view,
        CancellationToken cancellationToken = default)
    {
        var active = store.TryOpen();
        while (true)
        {
            var choices = await view.ChooseAsync(active is not null, cancellationToken);
            // With a cancelled choice or nothing chosen, return unchanged without opening the picker.
            if (choices is null || !choices.ReplacePhone && !choices.ReplaceNormal && !choices.ReplaceViking)
            {
                return new(active, false);
            }

            // Each chosen source is picked in turn: the phone package, then each art kind. A
            // cancelled pick leaves the active set as it was and reports it unchanged.
            string? phone = null, normal = null, viking = null;
            if (choices.ReplacePhone && (phone = await picker.PickGamePackageAsync(cancellationToken)) is null
                || choices.ReplaceNormal && (normal = await picker.PickOptionalArtAsync(choices.NormalKind!, cancellationToken)) is null
                || choices.ReplaceViking && (viking = await picker.PickOptionalArtAsync("time-viking-360", cancellationToken)) is null)
            {
                return new(active, false);
            }

            var selection = new AssetImportSelection(phone, normal is null ? null : new(choices.NormalKind!, normal), viking is null ? null : new("time-viking-360", viking));
            // When an install exists, its replacement must be confirmed first. A declined
            // confirmation goes back to the choice screen rather than importing.
            if (active is not null && !await view.ConfirmAsync(store.Preview(selection), cancellationToken)) continue;
            active = store.Import(selection, view.Progress, cancellationToken);
            return new(active, true);
        }
    }
}

public static class AssetSessionCoordinator
{
    public static async Task RunAsync(PersistentAssetStore store, IGameFilePicker picker, IAssetImportView view, Func<ActiveAssetSet, CancellationToken, Task<bool>> runGame, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(runGame);
        var active = store.TryOpen();
        if (active is null)
        {
            // With no install and no import, there is nothing to run, so return.
            active = (await AssetImportFlow.RunAsync(store, picker, view, cancellationToken)).Active;
            if (active is null) return;
        }

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The game returning false ends the loop; true offers the import step again.
            if (!await runGame(active, cancellationToken)) return;
            var outcome = await AssetImportFlow.RunAsync(store, picker, view, cancellationToken);
            // A flow that yields no set keeps the previous one so the next session can still run.
            active = outcome.Active ?? active;
        }
    }
}
