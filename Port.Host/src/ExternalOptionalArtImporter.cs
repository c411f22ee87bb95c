/*
 * Runs an external optional-art tool as a child process to turn a chosen art source into prepared
 * art under an art root. Prepare first previews the source, reports a progress stage, and runs the
 * tool's "prepare" command followed by "probe". Compose runs "compose-endless" followed by
 * "probe". Every run shares one private working directory and passes the decoder, the FNA assembly
 * and the art root's parent directory to the tool through environment variables.
 */
using Port.Prepare;
using System.Diagnostics;

namespace Port.Host;

public sealed class ExternalOptionalArtImporter(string executable, string decoder, string fnaAssembly, string privateWorkspace) : IOptionalArtImporter
{
    public (string Name, long Bytes) Preview(string kind, string path) => PinnedOptionalArtSource.Preview(kind, path);
    public void Prepare(string kind, string path, string phoneRoot, string artRoot, Action<string>? progress, CancellationToken cancellationToken)
    {
        // The preview result is discarded, but any exception it throws stops Prepare before a
        // process starts.
        Preview(kind, path);
        progress?.Invoke($"prepare-{kind}");
        Run(artRoot, cancellationToken, "prepare", "--kind", kind, "--source", Path.GetFullPath(path), "--store", artRoot, "--phone-root", phoneRoot);
        Run(artRoot, cancellationToken, "probe", "--kind", kind, "--store", artRoot, "--phone-root", phoneRoot);
    }
    public void Compose(string phoneRoot, string artRoot, Action<string>? progress, CancellationToken cancellationToken)
    {
        progress?.Invoke("compose-art");
        Run(artRoot, cancellationToken, "compose-endless", "--store", artRoot, "--phone-root", phoneRoot);
        Run(artRoot, cancellationToken, "probe", "--store", artRoot, "--phone-root", phoneRoot);
    }
    private void Run(string artRoot, CancellationToken token, params string[] arguments)
    {
        token.ThrowIfCancellationRequested();
        var fullExecutable = Path.GetFullPath(executable);
        if (!File.Exists(fullExecutable)) throw new FileNotFoundException("Optional art tool is absent.", fullExecutable);
        var start = new ProcessStartInfo(fullExecutable) { WorkingDirectory = Path.GetFullPath(privateWorkspace), UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        Directory.CreateDirectory(start.WorkingDirectory);
        // The tool gets the art root's parent directory, for example "/data" for "/data/art". A
        // root path has no parent, so it throws here.
        start.Environment["PORT_ASSET_PRIVATE"] = Path.GetDirectoryName(Path.GetFullPath(artRoot)) ?? throw new ArgumentException("Optional art must have a staging directory.", nameof(artRoot));
        start.Environment["PORT_ASSET_DECODER"] = Path.GetFullPath(decoder);
        start.Environment["PORT_ASSET_FNA"] = Path.GetFullPath(fnaAssembly);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("Could not start optional art tool.");
        // On cancellation the whole process tree is killed. InvalidOperationException is swallowed
        // in case the process is already gone.
        using var registration = token.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } });
        // Both streams are read concurrently before waiting, so the child cannot stall on a full
        // output pipe.
        var output = process.StandardOutput.ReadToEndAsync(token);
        var error = process.StandardError.ReadToEndAsync(token);
        process.WaitForExitAsync(token).GetAwaiter().GetResult();
        var produced = output.GetAwaiter().GetResult();
        var errors = error.GetAwaiter().GetResult();
        // This check runs after the wait, so a process killed by cancellation surfaces as
        // cancellation rather than as a nonzero exit code.
        token.ThrowIfCancellationRequested();
        // On failure only the trimmed error text is reported. Standard output is echoed only after
        // a successful run.
        if (process.ExitCode != 0) throw new InvalidDataException("Optional art tool failed: " + errors.Trim());
        if (produced.Length != 0) Console.Write(produced);
    }
}
