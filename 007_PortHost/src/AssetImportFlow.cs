using Port.Prepare;

namespace Port.Host;

public sealed record ImportChoices(
    bool ReplacePhone,
    bool ReplaceNormal,
    string NormalKind,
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
            // With an install and nothing chosen, return unchanged without opening the picker.
            if (active is not null && !choices.ReplacePhone && !choices.ReplaceNormal && !choices.ReplaceViking)
            {
                return new(active, false);
            }

            // When an install exists and the set being replaced is present, the discard must be
            // confirmed first. Phone takes precedence, then Viking unless Normal is chosen.
            if (active is not null && (choices.ReplacePhone ? active.Phone : !choices.ReplaceNormal ? active.Viking : active.Normal) is not null)
            {
                AssetImportPreview discarded;
                if (choices.ReplacePhone) discarded = active.Preview(active.Phone!.SelectedKind);
                else if (!choices.ReplaceNormal) discarded = active.Preview(active.Viking!.SelectedKind);
                else discarded = active.Preview(choices.NormalKind, active.DifferentTier, active.NormalRoot);
                // A declined confirmation goes back to the choice screen rather than importing.
                if (!await view.ConfirmAsync(discarded, cancellationToken)) continue;
            }

            if (choices.ReplacePhone || choices.ReplaceNormal || choices.ReplaceViking)
            {
                var sourcePath = await picker.PickGamePackageAsync(cancellationToken);
                // A cancelled pick leaves the active set as it was, yet the outcome still reports
                // Changed as true.
                if (sourcePath is not null)
                    active = await store.ImportAsync(new AssetImportSelection(sourcePath, choices.ReplacePhone, choices.ReplaceNormal, choices.NormalKind, choices.ReplaceViking), view.Progress, cancellationToken);
            }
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
            var changed = await AssetImportFlow.RunAsync(store, picker, view, cancellationToken);
            // A flow that yields no set keeps the previous one so the next session can still run.
            active = changed.Active ?? active;
        }
    }
}
