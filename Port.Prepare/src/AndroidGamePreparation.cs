/*
 * Runs one game through a fixed sequence: validate the XAP, extract it, rewrite the IL, apply
 * gameplay hooks, adapt to the Android framework, prepare content, and verify. Each stage reads
 * the previous stage's output path under the workspace. The optional stage callback receives a
 * name as each step begins, and cancellation is checked between the longer steps.
 */
using Port.Content;

namespace Port.Prepare;

/// <summary>
/// Joins the XAP extraction, code rewriting, hooking, Android adaptation and
/// content preparation stages for one game, and verifies the result.
/// </summary>
public static class AndroidGamePreparation
{
    /// <summary>
    /// inputs must contain metadata, runtime and android subdirectories and
    /// android-rewrite-abi.json. workspace must not exist yet.
    /// </summary>
    public static GamePreparationResult Prepare(
        string xap, string workspace, string inputs,
        IContentAudioConverter converter, Action<string>? stage = null,
        CancellationToken cancellationToken = default)
    {
        // The XAP is validated before the workspace check, so a bad package is reported even when
        // the workspace is also unusable.
        var package = PreparationEngine.ValidateXap(xap, cancellationToken);
        if (Path.Exists(workspace)) throw new IOException("Preparation workspace must be new.");
        var metadata = Path.Combine(inputs, "metadata");
        var runtimeRoot = Path.Combine(inputs, "runtime");
        // The pinned plan is read before extraction, so bad pinned inputs fail before anything is
        // written.
        var plan = IlRewriter.ReadPinnedPlan(Path.Combine(inputs, "android-rewrite-abi.json"),
            Path.Combine(metadata, "FNA.dll"), Path.Combine(metadata, "Port.Bridge.dll"), runtimeRoot);
        stage?.Invoke("extract");
        var extract = PreparationEngine.Prepare(
            new PreparationRequest(xap, Path.Combine(workspace, "extraction")),
            cancellationToken: cancellationToken);
        var originalRoot = Path.Combine(extract.OutputDirectory, "original-xap");
        var source = Path.Combine(originalRoot, "ZombiesWP7.dll");
        var privateRoot = Path.Combine(workspace, "private/prepared");
        // Rewrite and hook against the desktop framework, then adapt the result to
        // the Android framework. The intermediates remain private.
        stage?.Invoke("rewrite");
        var rewrite = IlRewriter.Rewrite(source, Path.Combine(privateRoot, "rewrite"), plan, privateRoot);
        cancellationToken.ThrowIfCancellationRequested();
        stage?.Invoke("hook");
        // Hooking receives both the untouched extracted DLL and the rewritten one.
        var hook = GameplayPatcher.Apply(source, Path.Combine(rewrite.OutputDirectory, "ZombiesWP7.dll"),
            Path.Combine(metadata, "Port.Hooks.dll"), Path.Combine(privateRoot, "hook"), privateRoot);
        cancellationToken.ThrowIfCancellationRequested();
        var pinned = Path.Combine(inputs, "android");
        var android = Path.Combine(privateRoot, "android");
        // The desktop metadata directory serves as the original reference root and runtimeRoot as
        // the only runtime directory, matching what the rewrite was resolved against.
        AndroidFrameworkAdapter.Adapt(Path.Combine(hook.OutputDirectory, "ZombiesWP7.dll"), Path.Combine(android, "ZombiesWP7.dll"),
            Path.Combine(pinned, "FNA.NET.dll"), Path.Combine(pinned, "Port.Bridge.dll"),
            Path.Combine(pinned, "Port.Hooks.dll"), metadata, runtimeRoot);
        stage?.Invoke("content-in-process");
        var output = Path.Combine(workspace, "content");
        // Content comes from the extracted original tree, not from the rewritten code, and is
        // tagged with the validated package hash.
        ContentPreparer.Prepare(originalRoot, output, converter, package.XapSha256);
        cancellationToken.ThrowIfCancellationRequested();
        // The Android-adapted DLL is checked against the prepared content before "verified" is
        // reported.
        PreparedGameVerifier.Verify(Path.Combine(android, "ZombiesWP7.dll"), output);
        stage?.Invoke("verified");
        return new GamePreparationResult(package, originalRoot, android, output);
    }
}
