/*
 * Covers PreparationEngine from validation through extraction, plus IlRewriter's handling of
 * references that already name their target. ValidateXap and Prepare must refuse bad input before
 * creating anything, and IsSupportedIdentity accepts one exact hash pair. Extract leaves only its
 * output folder on success and nothing at all when refused or cancelled. Zip builds in-memory
 * archives so Extract can be driven with the self-made identity without a package file.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Port.Prepare;

namespace Port.Tests.Prepare;

public sealed class PreparationTests : IDisposable
{
    /// <summary>
    /// These are lowercase hex digests that IsSupportedIdentity compares exactly, with the package
    /// digest first and the dll digest second.
    /// </summary>
    private const string PinnedXap = "6b88c7fbd95444d2560b4b11e6f35d40a6c0f7abc30706155dcbccd18bc333fe";
    private const string PinnedDll = "7b819cb562826ae4d2592ff741877e76da0e57bfbe48192aabb79319fdb36823";
    // Extraction is the step after the pin; this identity is self-made and claims nothing pinned.
    private static readonly PackageIdentity SelfMade = new("self-made", "00", 1, "11", 1, 0, 0);
    private readonly string temp = Directory.CreateTempSubdirectory("prepare-").FullName;

    public void Dispose() => Directory.Delete(temp, true);

    /// <summary>
    /// Entries ending in '/' become directory entries without data. Every other entry holds "data
    /// of " plus its name, so tests can check both content and its SHA-256.
    /// </summary>
    private static ZipArchive Zip(params string[] names)
    {
        var buffer = new MemoryStream();
        // leaveOpen keeps the buffer alive when the writer is disposed, which finishes the
        // archive, so the buffer can then be reopened for reading from position 0.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var name in names)
                if (!name.EndsWith('/'))
                {
                    using var stream = archive.CreateEntry(name).Open();
                    stream.Write(Encoding.UTF8.GetBytes("data of " + name));
                }
                else archive.CreateEntry(name);
        buffer.Position = 0;
        return new ZipArchive(buffer, ZipArchiveMode.Read);
    }

    [Theory]
    [InlineData("not-a-zip", typeof(PreparationException))]
    [InlineData("missing", typeof(FileNotFoundException))]
    public void ValidateXapAndPrepareRefuseWhatIsNotThePinnedPackage(string kind, Type error)
    {
        // The "missing" case writes nothing, giving FileNotFoundException; plain text is refused
        // as PreparationException by both calls.
        var xap = Path.Combine(temp, "game.xap");
        if (kind == "not-a-zip") File.WriteAllText(xap, "plain text");
        Assert.Throws(error, () => PreparationEngine.ValidateXap(xap));
        var output = Path.Combine(temp, "work", "extraction");
        Assert.Throws(error, () => PreparationEngine.Prepare(new PreparationRequest(xap, output)));
        // The work folder must not exist afterwards, so Prepare creates nothing before validation
        // passes.
        Assert.False(Path.Exists(Path.Combine(temp, "work")));
    }

    /// <summary>
    /// Only the exact lowercase pair in package-then-dll order passes; swapped, repeated, uppercase
    /// and empty digests all fail.
    /// </summary>
    [Theory]
    [InlineData(PinnedXap, PinnedDll, true)]
    [InlineData(PinnedDll, PinnedXap, false)]
    [InlineData(PinnedXap, PinnedXap, false)]
    [InlineData("6B88C7FBD95444D2560B4B11E6F35D40A6C0F7ABC30706155DCBCCD18BC333FE", PinnedDll, false)]
    [InlineData("", "", false)]
    public void IsSupportedIdentityAcceptsOnlyThePinnedPair(string xap, string dll, bool expected) =>
        Assert.Equal(expected, PreparationEngine.IsSupportedIdentity(xap, dll));

    [Fact]
    public void ExtractWritesEveryFileIntoOriginalXapWithProvenanceBeside()
    {
        var output = Path.Combine(temp, "new", "extraction");
        var steps = new List<PreparationProgress>();
        // The "Content/" directory entry is not a file, so 3 of the 4 entries are counted and
        // written.
        using var archive = Zip("ZombiesWP7.dll", "Content/", "Content/gfx/a.xnb", "Content/b.wma");
        var result = PreparationEngine.Extract(archive, SelfMade, output, steps.Add, default);
        var original = Path.Combine(output, "original-xap");
        Assert.Equal(output, result.OutputDirectory);
        Assert.Equal(3, result.ExtractedFiles);
        // Paths are compared after normalising separators and sorting, since the enumeration order
        // is not fixed.
        Assert.Equal(["Content/b.wma", "Content/gfx/a.xnb", "ZombiesWP7.dll"], Directory.GetFiles(original, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(original, file).Replace('\\', '/')).Order(StringComparer.Ordinal));
        Assert.Equal("data of Content/gfx/a.xnb", File.ReadAllText(Path.Combine(original, "Content", "gfx", "a.xnb")));
        var provenance = Path.Combine(output, "provenance.json");
        Assert.Equal(result.ProvenanceSha256, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(provenance))).ToLowerInvariant());
        // provenance.json records each file's hash, which is checked here for the dll's content.
        Assert.Contains(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("data of ZombiesWP7.dll"))).ToLowerInvariant(), File.ReadAllText(provenance));
        // Progress starts at 0 of 3 with an empty name and ends at 3 of 3, naming the last archive
        // entry.
        Assert.Equal(new PreparationProgress("extract", 0, 3, ""), steps[0]);
        Assert.Equal(new PreparationProgress("extract", 3, 3, "Content/b.wma"), steps[^1]);
        // After success the parent holds only the output folder, with nothing left beside it.
        Assert.Equal(["extraction"], Directory.GetFileSystemEntries(Path.GetDirectoryName(output)!).Select(Path.GetFileName));
    }

    /// <summary>
    /// Each case follows a harmless ok.xnb, so the refusal must come from checking every name
    /// before any file is written. The cases cover rooted, backslash, drive-relative,
    /// empty-segment, dot-segment and parent-escaping names, plus two names that differ only in
    /// case.
    /// </summary>
    [Theory]
    [InlineData("/rooted.xnb")]
    [InlineData("Content\\a.xnb")]
    [InlineData("C:a.xnb")]
    [InlineData("Content//a.xnb")]
    [InlineData("./a.xnb")]
    [InlineData("Content/../../a.xnb")]
    [InlineData("Content/A.xnb", "Content/a.xnb")]
    public void ExtractRefusesUnsafeOrCaseDuplicateNamesBeforeWriting(params string[] names)
    {
        var output = Path.Combine(temp, "out", "extraction");
        using var archive = Zip(["ok.xnb", .. names]);
        Assert.Throws<InvalidDataException>(() => PreparationEngine.Extract(archive, SelfMade, output, null, default));
        // Neither the output's parent nor an escaped a.xnb may exist afterwards.
        Assert.False(Path.Exists(Path.Combine(temp, "out")));
        Assert.False(Path.Exists(Path.Combine(temp, "a.xnb")));
    }

    [Fact]
    public void ExtractRefusesExistingOutputAndRemovesStagingOnCancellation()
    {
        // An existing output folder is refused with IOException; it is then deleted so the second
        // run can reach extraction.
        var output = Path.Combine(temp, "extraction");
        Directory.CreateDirectory(output);
        using (var archive = Zip("a.xnb"))
            Assert.Throws<IOException>(() => PreparationEngine.Extract(archive, SelfMade, output, null, default));
        Directory.Delete(output);
        using var cancel = new CancellationTokenSource();
        // The progress callback cancels and throws once the first file is written, so the failure
        // lands mid-extraction. ThrowsAny also accepts exceptions derived from
        // OperationCanceledException.
        using (var archive = Zip("a.xnb", "b.xnb"))
            Assert.ThrowsAny<OperationCanceledException>(() => PreparationEngine.Extract(archive, SelfMade, output,
                step => { if (step.CompletedFiles == 1) { cancel.Cancel(); cancel.Token.ThrowIfCancellationRequested(); } }, cancel.Token));
        // Temp is empty, so whatever the cancelled run had written was removed.
        Assert.Empty(Directory.GetFileSystemEntries(temp));
    }

    [Fact]
    public void RewriteKeepsTheScopeOfAReferenceThatAlreadyNamesItsTarget()
    {
        // The fixture assembly already references the runtime's own identities, so no scope changes.
        var source = typeof(Abi.Fixtures.Derived).Assembly.Location;
        var runtime = Path.GetDirectoryName(typeof(object).Assembly.Location)!;
        RewritePlan plan;
        using (var module = Mono.Cecil.ModuleDefinition.ReadModule(source))
        {
            // Each type reference keeps its own scope as both the old and new assembly, so the
            // plan asks for no retarget.
            var types = module.GetTypeReferences().Select(t => new TypeRetarget(t.MetadataToken.ToInt32(), t.FullName, t.Scope.Name, t.Scope.Name)).ToArray();
            // The plan holds the source's lowercase SHA-256, the retargets, member anchors with
            // empty strings, and a map from each distinct target name to that dll in the runtime
            // folder.
            plan = new(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source))).ToLowerInvariant(), types,
                module.GetMemberReferences().Select(m => new MemberAnchor(m.MetadataToken.ToInt32(), "", m.Name, "")).ToArray(),
                types.Select(t => t.TargetAssembly).Distinct().ToDictionary(name => name, name => Path.Combine(runtime, name + ".dll")), "fixture");
        }
        var result = IlRewriter.Rewrite(source, Path.Combine(temp, "private", "prepared", "game"), plan, Path.Combine(temp, "private", "prepared"));
        using var prepared = Mono.Cecil.ModuleDefinition.ReadModule(Path.Combine(result.OutputDirectory, "ZombiesWP7.dll"));
        // The prepared module references exactly the plan's target assemblies, in ordinal order.
        Assert.Equal(plan.TargetAssemblies.Keys.Order(StringComparer.Ordinal), prepared.AssemblyReferences.Select(a => a.Name));
        // No "type-reference" entry in patch-manifest.json means no reference scope was recorded
        // as changed.
        Assert.DoesNotContain("type-reference", File.ReadAllText(Path.Combine(result.OutputDirectory, "patch-manifest.json")));
    }
}
