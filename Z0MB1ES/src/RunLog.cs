/*
 * Mirrors everything written to the console into a per-run text file and prunes older run files so
 * the log folder stays bounded. Start picks a writable folder, prunes it, creates a uniquely named
 * file and builds a RunLog. The constructor swaps Console.Out and Console.Error for tee writers
 * that copy each write to the file through a size-capped writer. Dispose puts the original writers
 * back and closes the file.
 */
using System.Text;

// Keeps a visible copy while retaining diagnosable startup failures in releases.
internal sealed class RunLog : IDisposable {
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);
    private const int MaxFiles = 8;
    private const long MaxFileBytes = 2 * 1024 * 1024;
    private readonly TextWriter originalOut;
    private readonly TextWriter originalError;
    private readonly TextWriter file;

    /// <summary>
    /// Both tee writers lock the same gate object, so output and error text reach the shared file
    /// one whole call at a time instead of mixing within a call.
    /// </summary>
    private RunLog(TextWriter file) {
        this.file = file;
        originalOut = Console.Out;
        originalError = Console.Error;
        object gate = new();
        Console.SetOut(new TeeWriter(originalOut, file, gate));
        Console.SetError(new TeeWriter(originalError, file, gate));
    }

    public static RunLog Start() {
        string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (OperatingSystem.IsLinux()) {
            // XDG_STATE_HOME is used only when it is set, non-empty and fully qualified. Otherwise
            // the path falls back to ~/.local/state.
            root = Environment.GetEnvironmentVariable("XDG_STATE_HOME") is { Length: > 0 } state && Path.IsPathFullyQualified(state)
                ? state
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "state");
        } else if (OperatingSystem.IsMacOS()) {
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs");
        }
        if (string.IsNullOrWhiteSpace(root)) {
            root = Path.GetTempPath();
        }

        string leaf = (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()) ? "z0mb1es-rec0mp1led" : "Z0MB1ES";
        // The per-user folder is tried first and the temporary folder second. Any I/O or access
        // failure moves on to the next location.
        string[] locations = { Path.Combine(root, leaf, "logs"), Path.Combine(Path.GetTempPath(), "Z0MB1ES logs") };
        Exception? lastFailure = null;
        foreach (string directory in locations) {
            try {
                Directory.CreateDirectory(directory);
                // Prune keeps one fewer than MaxFiles, so that together with the file created next
                // there are at most eight run files.
                Prune(directory, MaxFiles - 1);
                // The timestamp, process id and a new GUID make a name clash unlikely. CreateNew
                // throws IOException rather than overwriting if one happens anyway.
                string name = $"run-{DateTimeOffset.Now:yyyyMMdd-HHmmss-fff}-{Environment.ProcessId}-{Guid.NewGuid():N}.txt";
                string path = Path.Combine(directory, name);
                var writer = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read), new UTF8Encoding(false)) { AutoFlush = true };
                var log = new RunLog(new BoundedWriter(writer, MaxFileBytes));
                // This is written after the tee is installed, so the log path shows on the console
                // and is also the first line in the file.
                Console.WriteLine("RUN_LOG path=" + path);
                return log;
            } catch (IOException ex) {
                lastFailure = ex;
            } catch (UnauthorizedAccessException ex) {
                lastFailure = ex;
            }
        }
        // This is reached only when every location failed. The last failure is kept as the inner
        // exception.
        throw new IOException("Cannot create a run log in app data or the temporary directory.", lastFailure);
    }

    private static void Prune(string directory, int keep) {
        try {
            // Files are sorted newest first, so the newest ones are the ones kept while the limits
            // still allow.
            var files = new DirectoryInfo(directory).EnumerateFiles("run-*.txt").OrderByDescending(file => file.LastWriteTimeUtc).ToArray();
            int count = 0;
            long bytes = 0;
            foreach (FileInfo file in files) {
                // A file is kept only if it is at most 14 days old, no larger than MaxFileBytes,
                // within the count, and the running total stays within keep times MaxFileBytes.
                // Example: with keep 7, the eighth-newest file is deleted even if it is small.
                // Every other file is deleted.
                if (DateTime.UtcNow - file.LastWriteTimeUtc <= MaxAge && file.Length <= MaxFileBytes && count < keep && bytes + file.Length <= keep * MaxFileBytes) {
                    count++;
                    bytes += file.Length;
                    continue;
                }
                // Failures to delete or enumerate are swallowed, so pruning never stops a log from
                // being created.
                try {
                    file.Delete();
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                }
            }
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    public void Dispose() {
        // The console writers are restored before the file is disposed, so later console writes do
        // not reach a closed writer.
        Console.SetOut(originalOut);
        Console.SetError(originalError);
        file.Dispose();
    }

    /// <summary>
    /// Caps the bytes written to the log. Room for the truncation marker is always held back, so
    /// the marker itself still fits once the cap is reached.
    /// </summary>
    private sealed class BoundedWriter : TextWriter {
        private readonly StreamWriter writer;
        private const string Marker = "\n[Log truncated at 2 MiB]\n";
        private long remaining;
        private bool truncated;
        public BoundedWriter(StreamWriter writer, long limit) { this.writer = writer; remaining = limit; }
        public override Encoding Encoding => writer.Encoding;
        public override void Write(char value) => Write(value.ToString().AsSpan());
        public override void Write(string? value) { if (value is not null) Write(value.AsSpan()); }
        public override void Write(ReadOnlySpan<char> buffer) {
            if (truncated || buffer.IsEmpty) return;
            int length = Encoding.GetByteCount(buffer);
            // The fast path applies when the whole buffer fits in the remaining budget minus the
            // marker's byte size.
            if (length <= remaining - Encoding.GetByteCount(Marker)) { writer.Write(buffer); remaining -= length; return; }
            long available = Math.Max(0, remaining - Encoding.GetByteCount(Marker));
            int low = 0, high = buffer.Length;
            // This binary search finds the longest prefix whose encoded size fits in the available
            // space. Rounding mid up keeps the loop from stalling when high is one more than low.
            // Measuring bytes rather than chars keeps multi-byte UTF-8 text inside the cap.
            while (low < high) { int mid = low + (high - low + 1) / 2; if (Encoding.GetByteCount(buffer[..mid]) <= available) low = mid; else high = mid - 1; }
            if (low > 0) writer.Write(buffer[..low]);
            writer.Write(Marker);
            // After the marker is written, every later write is dropped. The remaining count is
            // not decremented here because it is never consulted again.
            truncated = true;
        }
        public override void Flush() => writer.Flush();
        protected override void Dispose(bool disposing) { if (disposing) writer.Dispose(); base.Dispose(disposing); }
    }

    private sealed class TeeWriter : TextWriter {
        private readonly TextWriter console;
        private readonly TextWriter file;
        private readonly object gate;
        public TeeWriter(TextWriter console, TextWriter file, object gate) { this.console = console; this.file = file; this.gate = gate; }
        /// <summary>
        /// The console's encoding is reported, while the file side keeps its own UTF-8 encoding.
        /// </summary>
        public override Encoding Encoding => console.Encoding;
        public override void Write(char value) { lock (gate) { console.Write(value); file.Write(value); } }
        public override void Write(string? value) { lock (gate) { console.Write(value); file.Write(value); } }
        public override void Write(ReadOnlySpan<char> buffer) { lock (gate) { console.Write(buffer); file.Write(buffer); } }
        public override void WriteLine(string? value) { lock (gate) { console.WriteLine(value); file.WriteLine(value); } }
        public override void Flush() { lock (gate) { console.Flush(); file.Flush(); } }
    }
}
