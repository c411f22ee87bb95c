/*
 * Builds a prepared game source from a XAP in a fresh workspace by running stages in a fixed
 * order: extract, inspect, ABI check, rewrite, hook, content. Each stage feeds the next: the
 * inspector's evidence.json goes to the ABI checker, its report drives the rewrite plan, hooking
 * takes the rewritten DLL, and content comes from the extracted original-xap folder. External
 * tools run through Run with the workspace as working directory. Cancellation is checked between
 * in-process stages and kills running child processes.
 */
using Port.Content;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Port.Prepare;

/// <summary>Supervises extractor, inspector, ABI checker, rewriter, hooks and media without
/// inferring a runtime working directory, DLL, XAP path or game storage path.</summary>
public static class GamePreparationPipeline
{
    public static GamePreparationResult Prepare(
        string xapPath, string workspace, GamePreparationTools tools,
        Action<string>? stage = null,
        Action<PreparationProgress>? extractionProgress = null,
        Action<ContentProgress>? contentProgress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tools);
        string xap = Path.GetFullPath(xapPath),
            work = Path.GetFullPath(workspace);
        // Refusing an existing file or directory keeps leftovers from earlier runs out of this
        // run's outputs.
        if (Path.Exists(work)) throw new IOException("Preparation workspace must be new.");
        // The XAP is validated before the workspace is created, so a rejected package leaves
        // nothing on disk.
        PackageIdentity identity = PreparationEngine.ValidateXap(xap, cancellationToken);
        // Relative tool paths are resolved against the current directory once here, so child
        // processes that run inside the workspace still receive absolute paths.
        string inspector = Path.GetFullPath(tools.Inspector),
            abi = Path.GetFullPath(tools.AbiChecker),
            rules = Path.GetFullPath(tools.AbiRulesDirectory),
            versions = Path.GetFullPath(tools.SupportedVersions),
            fna = Path.GetFullPath(tools.FnaAssembly), bridge = Path.GetFullPath(tools.BridgeAssembly),
            hooks = Path.GetFullPath(tools.HooksAssembly), converter = Path.GetFullPath(tools.AudioConverter);
        Directory.CreateDirectory(work);
        string extract = Path.Combine(work, "extraction"),
            evidence = Path.Combine(work, "evidence.json"),
            report = Path.Combine(work, "abi-report.json");
        stage?.Invoke("extract");
        PreparationResult extracted = PreparationEngine.Prepare(new PreparationRequest(xap, extract),
            extractionProgress, cancellationToken);
        string original = Path.Combine(extracted.OutputDirectory, "original-xap"),
            originalDll = Path.Combine(original, "ZombiesWP7.dll");
        stage?.Invoke("inspect");
        Run(inspector, work, ["--json", "--xap", xap, "--output", evidence, "--versions", versions], cancellationToken);
        stage?.Invoke("abi");
        // The ABI checker may exit with code 1 and still be accepted if it wrote the report, which
        // the rewrite stage then reads.
        Run(abi, work, ["--inventory", evidence, "--dll", originalDll, "--fna", fna,
            "--bridge", bridge, "--output", report, "--versions", versions], cancellationToken,
            allowReportFailure: true, reportPath: report);
        // The rewrite, hook and content calls take no token, so cancellation is only observed
        // between stages.
        cancellationToken.ThrowIfCancellationRequested();
        stage?.Invoke("rewrite");
        RewritePlan plan = IlRewriter.ReadPinnedPlan(report, fna, bridge, rules);
        string privatePrepared = Path.Combine(work, "private", "prepared");
        RewriteResult rewritten = IlRewriter.Rewrite(originalDll,
            Path.Combine(privatePrepared, "rewrite"), plan, privatePrepared);
        cancellationToken.ThrowIfCancellationRequested();
        stage?.Invoke("hook");
        RewriteResult hooked = GameplayPatcher.Apply(originalDll,
            Path.Combine(rewritten.OutputDirectory, "ZombiesWP7.dll"), hooks,
            Path.Combine(privatePrepared, "hook"), privatePrepared);
        cancellationToken.ThrowIfCancellationRequested();
        stage?.Invoke("content");
        string content = Path.Combine(work, "content");
        ContentPreparer.Prepare(original, content, converter, tools.AudioConverterSha256,
            identity.XapSha256, contentProgress);
        cancellationToken.ThrowIfCancellationRequested();
        return new GamePreparationResult(identity, original, hooked.OutputDirectory, content);
    }

    private static void Run(string executable, string work, string[] arguments,
        CancellationToken cancellationToken, bool allowReportFailure = false,
        string? reportPath = null)
    {
        ProcessStartInfo start = new(executable) { WorkingDirectory = work, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        // ArgumentList passes each entry as one argument without manual quoting, so paths with
        // spaces survive.
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using Process process = Process.Start(start) ?? throw new IOException($"Could not start {executable}");
        // Kills the whole process tree, and ignores the exception raised when the process has
        // already gone.
        void Kill()
        {
            try { if (!process.HasExited) process.Kill(true); }
            catch (InvalidOperationException) { }
        }

        using CancellationTokenRegistration registration = cancellationToken.Register(Kill);
        // Both pipes are drained concurrently before waiting, so a child that fills one pipe
        // buffer cannot block forever.
        Task<string> stdout = process.StandardOutput.ReadToEndAsync(cancellationToken),
            stderr = process.StandardError.ReadToEndAsync(cancellationToken);
        process.WaitForExitAsync(cancellationToken).GetAwaiter().GetResult();
        string output = stdout.GetAwaiter().GetResult(),
            error = stderr.GetAwaiter().GetResult();
        // For example, exit 1 with allowReportFailure and an existing report passes, while exit 1
        // without the report, or exit 2, throws with the trimmed stderr.
        if (process.ExitCode != 0 && (!allowReportFailure || process.ExitCode != 1
            || reportPath is null || !File.Exists(reportPath)))
            throw new InvalidDataException($"{Path.GetFileName(executable)} failed: {error.Trim()}");
        // Captured stdout is echoed only after the exit code has been accepted.
        if (output.Length > 0) Console.Write(output);
    }
}
