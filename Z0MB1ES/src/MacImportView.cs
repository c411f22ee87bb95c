/*
 * Implements the import dialogs and the photo picker on top of MacDialogs.ShowAsync, which takes
 * an action name plus arguments and returns text or null. Null always means the player declined or
 * cancelled, and multiple selections arrive as newline-separated labels. ChooseAsync turns the
 * answers into ImportChoices. A first install uses a yes/no flow, while an existing install uses a
 * source checklist. Progress and Error block their caller until the dialog task finishes.
 */
using Port.Host;
using Port.Prepare;

internal sealed class MacImportView(string program, bool optionalArt) : IGameFilePicker, IAssetImportView
{
    private Task<string?> Show(CancellationToken token, string action, params string[] args) => MacDialogs.ShowAsync(program, token, action, args);
    /// <summary>
    /// Any non-null answer counts as yes, including an empty string.
    /// </summary>
    private async Task<bool> Ask(CancellationToken token, string message) => await Show(token, "question", message) is not null;

    public async Task<ImportChoices?> ChooseAsync(bool hasValidInstall, CancellationToken token)
    {
        if (!hasValidInstall)
        {
            if (!await Ask(token, "Import Z0MB1ES (on teh ph0ne) from your Windows Phone XAP to start playing?")) return null;
            // Without the art importer, only the phone package is imported.
            if (!optionalArt) return new(true, false, null, false);
            // Declining the first art prompt skips the kind question. Cancelling the kind question
            // also leaves the kind null, so the second flag is always true exactly when a kind was
            // chosen.
            string? initialNormalKind = await Show(token, "optional-art", "Add textures from I MAED A GAM3 W1TH Z0MB1ES 1N IT!!!? You can skip this and add it later in Settings.") is null ? null : await ChooseNormalKind(token);
            bool viking = await Show(token, "optional-art", "Add textures from Time Viking? You can skip this and add it later in Settings.") is not null;
            return new(true, initialNormalKind is not null, initialNormalKind, viking);
        }
        string? selection = await Show(token, "sources");
        if (string.IsNullOrEmpty(selection)) return null;
        var choices = selection.Split('\n');
        // The art labels are ignored when optional art is disabled.
        bool phone = choices.Contains("Z0MB1ES phone XAP"), normalSource = optionalArt && choices.Contains("I MAED textures"), vikingSource = optionalArt && choices.Contains("Time Viking textures");
        if (!phone && !normalSource && !vikingSource) return null;
        string? normalKind = normalSource ? await ChooseNormalKind(token) : null;
        // Example: if only "I MAED textures" was ticked and the kind dialog is cancelled, that
        // source is dropped, the next check finds nothing selected, and the method returns null.
        if (normalKind is null) normalSource = false;
        if (!phone && !normalSource && !vikingSource) return null;
        return new(phone, normalSource, normalKind, vikingSource);
    }

    /// <summary>
    /// Maps the dialog labels to source-kind ids. Any other answer, including null, gives null.
    /// </summary>
    private async Task<string?> ChooseNormalKind(CancellationToken token) => await Show(token, "normal-kind") switch
    {
        "Steam directory" => "i-maed-steam",
        "Xbox 360 LIVE package" => "i-maed-360",
        _ => null,
    };

    public Task<string?> PickGamePackageAsync(CancellationToken token) => Show(token, "xap");
    public Task<string?> PickOptionalArtAsync(string sourceKind, CancellationToken token) => Show(token, sourceKind);
    /// <summary>
    /// Byte counts are divided as integers, so 157286400 shows as 150 MiB and any remainder is
    /// truncated.
    /// </summary>
    public Task<bool> ConfirmAsync(AssetImportPreview preview, CancellationToken token) => Ask(token, $"Source: {preview.PhoneVersion}\nSelected packages: {preview.SourceBytes / 1048576} MiB\nEstimated peak storage: {preview.EstimatedPeakBytes / 1048576} MiB\nAvailable: {preview.AvailableBytes / 1048576} MiB\n\nImport these assets?");
    public void Progress(string stage) => Show(CancellationToken.None, "progress", stage).GetAwaiter().GetResult();
    public void Error(string message) => Show(CancellationToken.None, "error", message).GetAwaiter().GetResult();
}

/// <summary>
/// A cancelled picker gives an empty list. Otherwise the newline-separated paths are returned with
/// empty entries removed, keeping at most maximumCount in the order given.
/// </summary>
internal sealed class MacPhotoPicker(string program) : Port.Host.IGamePhotoPicker
{
    public async Task<IReadOnlyList<string>> PickPhotosAsync(int maximumCount, CancellationToken cancellationToken)
    {
        string? selection = await MacDialogs.ShowAsync(program, cancellationToken, "photos");
        return selection is null ? [] : selection.Split('\n', StringSplitOptions.RemoveEmptyEntries).Take(maximumCount).ToArray();
    }
}
