/*
 * Rewrites a fixed game DLL so that its type references point at replacement assemblies, and
 * checks every input and the output against fixed SHA-256 values and counts. ReadPinnedPlan checks
 * a JSON ABI report, the FNA DLL and the bridge DLL against the accepted hashes, then turns the
 * report's rows into a RewritePlan. It maps each type-reference token to a target assembly, lists
 * member anchors, and resolves target assembly file paths. Rewrite takes that plan, checks that
 * the source DLL's type and member references match the plan token by token, and moves each type
 * reference's scope to its target. It then writes the DLL and a patch manifest into a staging
 * directory, runs VerifyWritten on the DLL, and only then moves the directory into place.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Port.Content;
using ModuleDefinition = Mono.Cecil.ModuleDefinition;
using TypeDefinition = Mono.Cecil.TypeDefinition;
using TypeReference = Mono.Cecil.TypeReference;
using MemberReference = Mono.Cecil.MemberReference;
using TypeSpecification = Mono.Cecil.TypeSpecification;

namespace Port.Prepare;

/// <summary>
/// Stateless; all state lives in the plan and in locals of each call, and any failed check ends the
/// operation with a PreparationException.
/// </summary>
public static class IlRewriter
{
    /// <summary>
    /// Written into every patch manifest as the rewriter's version.
    /// </summary>
    public const string Version = "0.6.0";
    /// <summary>
    /// The only source hash ReadPinnedPlan puts into a plan; VerifyWritten also uses it to decide
    /// whether the fixed type and method counts apply.
    /// </summary>
    private const string OriginalDllHash = "7b819cb562826ae4d2592ff741877e76da0e57bfbe48192aabb79319fdb36823";
    /// <summary>
    /// Accepted SHA-256 digests as lowercase hex, the same form Hash returns, so they compare with
    /// plain string equality.
    /// </summary>
    private const string FnaHash = "952ecb3d8a869ad1343bd5b761b8a1d19c3af21e9c3cd2fab3dbc75d6893a89d";
    private const string MacFnaHash = "5c9ae37965b3d5510c5dec4377bc7a24808c552cacbeb9e41aaf7c88e36babe6";
    private const string LinuxFnaHash = "67698ea803a4d028ba3bfcff9b7ebd3d6dc1c70f6e00325537f6ceb40dd5ecc3";
    private const string VibrationAbiReportHash = "a344bb79019f37663312badfe8bd35ac6ccf2acabc96fb58753cc83f99b56d91";
    private const string IosVibrationAbiReportHash = "91af1af552c3a0f45a53a0840a0d3facf34d34f4e650bbbd9fd8fa217066ca5e";
    private const string AbiReportHash = "2edec771cbbf30e59541ed851e1865463fc26c26a5c79bb54bbc69228301bd44";
    private const string BridgeAbiReportHash = "27dedb6dc2aa1f2b8a32a4f4f82969400091466554253c67f861b8ff9c7dedc6";
    private const string CurrentBridgeAbiReportHash = "d66bb2521301141ccc056d9b79a138cd8ad3457d468d80a64a17105fc1f608a0";
    private const string LatestBridgeAbiReportHash = "85752835fd6a5516ed5a863a0c4e7452c13453eb324bcca872b219303fa7676e";
    private const string RestartBridgeAbiReportHash = "df47f26c660a457f32c39950972ef77b8259d53b64f84e84ae5be85fef887e75";
    private const string RestoredBridgeAbiReportHash = "300aef24f365fee1a55ea2ea185f0131d891190c94ffbc5c7981bf92a4528482";
    private const string PictureButtonAbiReportHash = "7709d72d3dd18380e54363624c4fb489dcfefcde9030565fea488222c230acd8";
    private const string SessionAbiReportHash = "fdac6a5441707e336aa5868b4713544688928dd4ef20a6ed26821e973fa86668";
    private const string UpdatedBridgeAbiReportHash = "0444b0205fd2fbf0f5a89671002c8f02b97a87fc4ec998d6a4275fe04033e2ee";
    private const string PlatformAbiReportHash = "c42954104fdb13957d4ece6111d914fc6590e691285b306a4e4539a2f0d874d4";
    private const string LinuxAbiReportHash = "cbb04820ba4740ef2f4ad36330274b5fd32342e9914de7fb53dd0ec4ddbbbb02";
    private const string CurrentLinuxAbiReportHash = "461669b51d831e432baca75ab1e48b851b40660b1589d617dbb61075c55a5fa4";
    private const string CurrentLinuxBridgeHash = "5448b7634b0e0a0fef850083f817a334512e0f70dd124daa29e8181143915a7d";
    private const string CurrentWindowsAbiReportHash = "a35b3018ca7442944c307ce0635468f6537b7c98a897bc89d563377c7f701977";
    private const string AudioConverterWindowsAbiReportHash = "ac90ed7cf53434e667b5322443a688f99f6930c70e9ad3233f004b75d2e2618e";
    private const string MacAbiReportHash = "b78e590569d168fbbc340f8ce83d38b3ea065697c6a816efc20e0773198c7d57";
    private const string CurrentMacAbiReportHash = "3838d37aa8925623eb3b0c4cba3710a8cecc6b841a7e192bdf191776aeeb2174";
    private const string CurrentMacBridgeHash = "e40a275e09bad067bd0e01368c51b78ae9e6d5b0cdbdd16aca4d9235115f9a63";
    private const string StableMacAbiReportHash = "7fb620c0be040ac6f906b43b2fed662881f153c319056a21f65762cfb3263d33";
    private const string StableMacBridgeHash = "9ad015606cb0d400fa718515bfe022bdcd48e06c19682fe98ed2e846163390b1";
    private const string IosAbiReportHash = "f5779b6bce00ea645e2ed5b252e80a34d59c5c81c8e313befa6df53be6e847b3";
    private const string VibrationBridgeHash = "393868336e2b90f6beed904104e82064fbd69b06ce7cb199826c75c5ee88afcc";
    private const string BridgeHash = "d7b11e67fcc1c6794f214c4d37b6a6bbc566661a20d8b12414cad3f3a462d5c2";
    private const string CurrentBridgeHash = "c2c478c167eb24178e1808f3940156eb588e1dee92b575b81a4786d85dd51ba0";
    private const string LatestBridgeHash = "9648d82be1ecccc706666d89e24c0571de3754dceba3115d050ee6aefafe2421";
    private const string RestartBridgeHash = "208f5a7306a194312f5700380b501f95c0d196497470ab1b3d8f9c71c9829416";
    private const string RestoredBridgeHash = "f7148387e070135e26f0358c0b95875c5c79016f5ece1356fdf21d5c6ed14445";
    private const string PictureButtonBridgeHash = "4667e14c19737b8f7b7ecad8f7091a02d8f2bd3649ff0c5be6cee1f703b7adf2";
    private const string SessionBridgeHash = "83b34691cc05d4d544950d2758f7faf0d6f0fb6375878993464ccc18dfb98fe0";
    private const string UpdatedBridgeHash = "8795bbb5e50b2d3ec51cd80da7e17caa811547685b50fcfa5a7954efb3765522";
    private const string PlatformBridgeHash = "547d9dfed584d123f96ea78e8398e15c390b78835a69ef1e1a78149eb968704b";
    private const string CurrentSourceBridgeHash = "709fa5d053d4d44374735634b570a082650e52d75e43ea3d6b8516dc20ff9660";
    private const string AudioConverterWindowsBridgeHash = "714d7d3d963120880b7942a36827e9e8696498644aaf02b880d674b417e1ec60";
    private const string MacBridgeHash = "22f8f4f5f42d1a8499a979e44c3b31c71a4a335f1739baec57ce12f0724fa803";
    /// <summary>
    /// Assembly names that must not appear among the rewritten module's assembly references;
    /// VerifyWritten checks each one.
    /// </summary>
    private static readonly string[] LegacyAssemblies = ["Microsoft.Xna.Framework", "Microsoft.Xna.Framework.Game",
        "Microsoft.Xna.Framework.Graphics", "Microsoft.Xna.Framework.Input.Touch", "Microsoft.Xna.Framework.GamerServices", "Microsoft.Devices.Sensors",
        "Microsoft.Phone"];
    /// <summary>
    /// Produces a camelCase, indented patch-manifest.json.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    /// <summary>
    /// Builds a plan only from a report and FNA DLL whose whole-file hashes are in the accepted
    /// sets, and rejects any other schema, source hash or reference counts.
    /// </summary>
    public static RewritePlan ReadPinnedPlan(string reportPath, string fnaPath, string bridgePath, string? runtimeAssemblyDirectory = null)
    {
        using var document = JsonDocument.Parse(File.ReadAllBytes(reportPath));
        var root = document.RootElement;
        var reportHash = Hash(reportPath);
        var fnaHash = Hash(fnaPath);
        // The report's own file hash must be one of the accepted report digests; any edit to the
        // JSON, even whitespace, makes it stale.
        var staleReport = reportHash is not (AbiReportHash or LinuxAbiReportHash or BridgeAbiReportHash or UpdatedBridgeAbiReportHash or CurrentBridgeAbiReportHash
            or LatestBridgeAbiReportHash or SessionAbiReportHash or AudioConverterWindowsAbiReportHash or VibrationAbiReportHash or RestartBridgeAbiReportHash
            or PlatformAbiReportHash or MacAbiReportHash or RestoredBridgeAbiReportHash or PictureButtonAbiReportHash or CurrentLinuxAbiReportHash
            or CurrentWindowsAbiReportHash or CurrentMacAbiReportHash or StableMacAbiReportHash or IosAbiReportHash or IosVibrationAbiReportHash);
        // The report must also name the FNA file actually supplied (its dllSha256 must equal
        // OriginalDllHash), and must record exactly 146 type references and 382 member references;
        // these counts are checked again against the real module in Rewrite.
        if (staleReport
            || (root.GetProperty("schemaVersion").GetInt32() != 1
                || root.GetProperty("input").GetProperty("dllSha256").GetString() != OriginalDllHash
                || root.GetProperty("input").GetProperty("fnaSha256").GetString() != fnaHash
                || root.GetProperty("counts").GetProperty("typeRefs").GetInt32() != 146
                || root.GetProperty("counts").GetProperty("memberRefs").GetInt32() != 382)
            || (fnaHash != FnaHash && fnaHash != MacFnaHash && fnaHash != LinuxFnaHash))
            throw new PreparationException("ABI report or FNA does not match the pinned input.");
        var bridgeHash = Hash(bridgePath);
        if (bridgeHash is not (BridgeHash or CurrentBridgeHash or LatestBridgeHash or RestartBridgeHash or RestoredBridgeHash or PictureButtonBridgeHash
            or SessionBridgeHash or UpdatedBridgeHash or PlatformBridgeHash or CurrentSourceBridgeHash or CurrentLinuxBridgeHash or AudioConverterWindowsBridgeHash
            or CurrentMacBridgeHash or StableMacBridgeHash or MacBridgeHash or VibrationBridgeHash))
            throw new PreparationException($"Bridge DLL differs from the pinned supported bridge: {bridgeHash}.");
        // Every accepted report except the one matching AbiReportHash must record the supplied
        // bridge's hash under input.bridgeSha256; that one report skips this check.
        if (reportHash != AbiReportHash && root.GetProperty("input").GetProperty("bridgeSha256").GetString() != bridgeHash)
            throw new PreparationException("Bridge DLL differs from the verified ABI report.");
        // FNA and Port.Bridge are seeded with the given paths, so report rows targeting them never
        // consult the runtime catalog.
        var assemblies = new Dictionary<string, string>(StringComparer.Ordinal) { ["FNA"] = fnaPath, ["Port.Bridge"] = bridgePath };
        // With no directory given, the catalog comes from the host's TRUSTED_PLATFORM_ASSEMBLIES
        // path list; otherwise it is every *.dll in the directory. Entries are keyed by file name
        // without extension, and the first path wins on duplicates. A missing catalog throws.
        var runtimeAssemblies = (runtimeAssemblyDirectory == null
            ? ((string?)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES"))?
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            : Directory.GetFiles(runtimeAssemblyDirectory, "*.dll"))?
            .GroupBy(Path.GetFileNameWithoutExtension, StringComparer.Ordinal)
            .ToDictionary(g => g.Key!, g => g.First(), StringComparer.Ordinal)
            ?? throw new PreparationException(".NET runtime assembly catalog is unavailable.");
        var types = new List<TypeRetarget>();
        foreach (var row in root.GetProperty("types").EnumerateArray())
        {
            // A null targetAssembly falls back to ProposedTarget; GetProperty throws if either
            // property is absent. A row with neither value set is rejected.
            var target = row.GetProperty("targetAssembly").GetString() ?? row.GetProperty("ProposedTarget").GetString()
                ?? throw new PreparationException("ABI report has an unclassified type reference.");
            // Each distinct target is resolved once; a name not found in the catalog stops the
            // whole plan.
            if (!assemblies.ContainsKey(target))
                assemblies[target] = runtimeAssemblies.TryGetValue(target, out var candidate)
                    ? candidate
                    : throw new PreparationException($"Target runtime assembly is missing: {target}");
            types.Add(new TypeRetarget(row.GetProperty("token").GetInt32(), row.GetProperty("source").GetString()!,
                row.GetProperty("scope").GetString()!, target));
        }
        // Member rows are copied as they are; Rewrite later matches them only by token and name.
        var members = root.GetProperty("members").EnumerateArray()
            .Select(row => new MemberAnchor(row.GetProperty("token").GetInt32(), row.GetProperty("parent").GetString()!,
                row.GetProperty("name").GetString()!, row.GetProperty("exactSignature").GetString()!))
            .ToArray();
        return new RewritePlan(OriginalDllHash, types, members, assemblies, "pinned ABI report");
    }

    /// <summary>
    /// Produces a new output directory holding the rewritten DLL and its manifest. The directory
    /// becomes visible only once both are written and the DLL has passed VerifyWritten.
    /// </summary>
    public static RewriteResult Rewrite(string sourcePath, string outputDirectory, RewritePlan plan, string? privatePreparedRoot = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var source = Path.GetFullPath(sourcePath);
        var destination = Path.GetFullPath(outputDirectory);
        // With no root given, the root is private/prepared resolved against the current working
        // directory.
        var preparedRoot = Path.GetFullPath(privatePreparedRoot ?? Path.Combine("private", "prepared"));
        // The separator in the prefix test stops a sibling such as prepared2 from passing as a
        // child of prepared. The comparison ignores case.
        if (destination != preparedRoot
            && !destination.StartsWith(preparedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new PreparationException("Prepared output must be within private/prepared/.");
        // Never overwrites: an existing destination, including the root itself when it exists, is
        // rejected.
        if (Path.Exists(destination))
            throw new PreparationException($"Prepared output already exists: {destination}");
        // Output is always named ZombiesWP7.dll, so a destination equal to the source's own
        // directory would replace the input file.
        if (Path.GetFullPath(Path.Combine(destination, "ZombiesWP7.dll")) == source)
            throw new PreparationException("The prepared output cannot replace the original DLL.");
        var sourceHash = Hash(source);
        if (sourceHash != plan.SourceSha256)
            throw new PreparationException($"Unexpected source DLL SHA-256 {sourceHash}; expected {plan.SourceSha256}.");
        // Each target file's real assembly identity must carry the name the plan uses as its key.
        // Its name, version, culture and public key token become the Cecil reference, with a
        // missing token treated as an empty array.
        var targetReferences = plan.TargetAssemblies.ToDictionary(p => p.Key, p => {
            var name = AssemblyName.GetAssemblyName(p.Value);
            if (name.Name != p.Key) throw new PreparationException($"Target file has the wrong assembly identity: {p.Key}.");
            return new AssemblyNameReference(name.Name!, name.Version!)
            {
                Culture = name.CultureName,
                PublicKeyToken = name.GetPublicKeyToken() ?? Array.Empty<byte>()
            };
        }, StringComparer.Ordinal);
        var parent = Path.GetDirectoryName(destination) ?? throw new PreparationException("Output cannot be a drive root.");
        Directory.CreateDirectory(parent);
        // A hidden sibling of the destination with a unique GUID suffix, so concurrent runs do not
        // collide and the final Directory.Move stays on one volume.
        var staging = Path.Combine(parent, $".{Path.GetFileName(destination)}.stage-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(staging);
            var output = Path.Combine(staging, "ZombiesWP7.dll");
            // InMemory loading means the module no longer depends on the source file stream, so
            // the PEReader below can open the same file independently.
            using var module = ModuleDefinition.ReadModule(source, new ReaderParameters { ReadSymbols = false, InMemory = true });
            // Ordered by metadata token so the checks and the patch order are deterministic.
            var sourceTypes = module.GetTypeReferences().OrderBy(t => t.MetadataToken.ToInt32()).ToArray();
            var sourceMembers = module.GetMemberReferences().OrderBy(m => m.MetadataToken.ToInt32()).ToArray();
            var byTypeToken = plan.Types.ToDictionary(t => t.Token);
            // Equal counts plus a successful token lookup for every reference means source and
            // plan match one to one.
            if (sourceTypes.Length != plan.Types.Count || sourceMembers.Length != plan.Members.Count)
                throw new PreparationException("Original metadata reference counts differ from the guarded ABI plan.");
            foreach (var type in sourceTypes)
            {
                // Checks each type reference's name, with '/' and '+' nested separators treated
                // alike, and its current scope name against the plan.
                if (!byTypeToken.TryGetValue(type.MetadataToken.ToInt32(), out var expected)
                    || !SameTypeName(type.FullName, expected.Source) || ScopeName(type) != expected.SourceScope)
                    throw new PreparationException($"Unexpected type anchor at token 0x{type.MetadataToken.ToInt32():X8}.");
            }
            // Tokens must be unique in the plan; ToDictionary throws on a duplicate.
            var byMemberToken = plan.Members.ToDictionary(m => m.Token);
            foreach (var member in sourceMembers)
            {
                // Only the member's name is compared here; the plan's parent and exact signature
                // are not checked.
                if (!byMemberToken.TryGetValue(member.MetadataToken.ToInt32(), out var expected) || member.Name != expected.Name)
                    throw new PreparationException($"Unexpected member anchor at token 0x{member.MetadataToken.ToInt32():X8}.");
            }
            var changedTypeTokens = new HashSet<int>();
            var patches = new List<PatchRecord>();
            foreach (var type in sourceTypes)
            {
                var retarget = byTypeToken[type.MetadataToken.ToInt32()];
                var target = targetReferences[retarget.TargetAssembly];
                // Only references whose scope differs from the target in name, version, culture or
                // public key token are changed and recorded. A reference already pointing at the
                // target produces no patch, but still takes the target's reference as its scope.
                if (!SameAssembly(type.Scope, target))
                {
                    changedTypeTokens.Add(retarget.Token);
                    patches.Add(new PatchRecord("type-reference", sourceHash, $"0x{retarget.Token:X8} {retarget.Source}",
                        null, retarget.TargetAssembly + ":" + retarget.Source, "scope equals target assembly"));
                }
                type.Scope = target;
            }
            // Hashes the method bodies from the untouched file, because the Cecil module now
            // carries the new scopes.
            using (var original = new PEReader(File.OpenRead(source)))
            {
                var originalMetadata = original.GetMetadataReader();
                foreach (var method in module.Types.SelectMany(SelfAndNested).SelectMany(t => t.Methods).Where(m => m.HasBody))
                {
                    // Cecil's row number for a method is also its row in the original metadata,
                    // since both readers load the same file.
                    var definition = originalMetadata.GetMethodDefinition(MetadataTokens.MethodDefinitionHandle(checked((int)method.MetadataToken.RID)));
                    var before = Hex(SHA256.HashData(original.GetMethodBody(definition.RelativeVirtualAddress).GetILBytes()
                        ?? throw new PreparationException($"Method body is unavailable: {method.FullName}")));
                    // Only instructions touching a changed type reference count; operands whose
                    // scope was already correct produce no IL patch record.
                    var changed = method.Body.Instructions.Where(i => ReferencesRetargetedOperand(i.Operand, changedTypeTokens)).ToArray();
                    if (changed.Length != 0)
                        patches.Add(new PatchRecord("method-il-operands", sourceHash,
                            $"0x{method.MetadataToken.ToInt32():X8} {method.FullName}", before,
                            string.Join(", ", changed.Select(i => $"IL_{i.Offset:X4}:{i.OpCode.Name}->{OperandTarget(i.Operand)}").Distinct()),
                            "all referenced type scopes equal guarded targets; IL body decodes"));
                }
            }
            module.AssemblyReferences.Clear();
            foreach (var reference in targetReferences.Values.Where(r => sourceTypes.Any(t => t.Scope == r))
                .OrderBy(r => r.Name, StringComparer.Ordinal))
                module.AssemblyReferences.Add(reference);
            module.Write(output, new WriterParameters { WriteSymbols = false });
            // Runs before the manifest is written, so a failed check leaves no manifest and
            // triggers deletion of the staging directory.
            VerifyWritten(output, plan, LegacyAssemblies);
            var outputHash = Hash(output);
            // Patches are sorted by kind and then by target signature so the manifest's content
            // does not depend on traversal order.
            var manifest = new PatchManifest(1, Version, sourceHash, outputHash, plan.Description,
                patches.OrderBy(p => p.Kind).ThenBy(p => p.TargetSignature, StringComparer.Ordinal).ToArray());
            // UTF-8 without a byte order mark, with a trailing newline.
            File.WriteAllText(Path.Combine(staging, "patch-manifest.json"), JsonSerializer.Serialize(manifest, JsonOptions) + "\n",
                new UTF8Encoding(false));
            // Another process may have created the destination since the first check; this catches
            // that case before the move.
            if (Path.Exists(destination)) throw new PreparationException($"Prepared output appeared during staging: {destination}");
            Directory.Move(staging, destination);
            // The hash is taken again from the moved file rather than reusing outputHash.
            return new RewriteResult(destination, Hash(Path.Combine(destination, "ZombiesWP7.dll")));
        }
        catch
        {
            // Any failure, including a failed check, removes the partly written staging directory
            // before the exception is rethrown.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            throw;
        }
    }

    /// <summary>
    /// Checks the rewritten file twice, first at the raw metadata level and then through Cecil; any
    /// mismatch throws.
    /// </summary>
    private static void VerifyWritten(string path, RewritePlan plan, IEnumerable<string> forbidden)
    {
        using (var stream = File.OpenRead(path))
        using (var pe = new PEReader(stream))
        {
            var metadata = pe.GetMetadataReader();
            // The fixed type-definition and method-definition counts apply only when the plan's
            // source is the original DLL.
            if (plan.SourceSha256 == OriginalDllHash
                && (metadata.TypeDefinitions.Count != 178 || metadata.MethodDefinitions.Count != 818))
                throw new PreparationException("Prepared game type/method counts changed.");
            // References may shrink after rewriting but must never outnumber the plan's, for
            // example 146 type references at most.
            if (metadata.TypeReferences.Count > plan.Types.Count || metadata.MemberReferences.Count > plan.Members.Count)
                throw new PreparationException($"Prepared reference counts grew: types {metadata.TypeReferences.Count}/{plan.Types.Count}, members {metadata.MemberReferences.Count}/{plan.Members.Count}.");
            foreach (var handle in metadata.MethodDefinitions)
            {
                var row = metadata.GetMethodDefinition(handle);
                // Methods with a zero RVA have no body; every other body is decoded, which throws
                // if the written IL header is malformed.
                if (row.RelativeVirtualAddress != 0)
                    _ = pe.GetMethodBody(row.RelativeVirtualAddress).GetILBytes();
            }
        }
        using var prepared = ModuleDefinition.ReadModule(path, new ReaderParameters { InMemory = true });
        foreach (var type in prepared.GetTypeReferences())
        {
            // Each prepared type reference must match exactly one plan row by name; no match, or
            // more than one, fails.
            var expected = plan.Types.SingleOrDefault(t => SameTypeName(t.Source, type.FullName))
                ?? throw new PreparationException($"Unexpected prepared type reference: {type.FullName}");
            if (ScopeName(type) != expected.TargetAssembly)
                throw new PreparationException($"Postcondition failed for {type.FullName}: {ScopeName(type)}");
        }
        foreach (var name in forbidden)
            if (prepared.AssemblyReferences.Any(a => a.Name == name))
                throw new PreparationException($"Legacy assembly reference remains: {name}");
        // Rejects mscorlib or System references whose major version is 2; the 'is ... or ...'
        // pattern binds before &&.
        if (prepared.AssemblyReferences.Any(a => a.Name is "mscorlib" or "System" && a.Version.Major == 2))
            throw new PreparationException("Silverlight 2.0.5.0 runtime reference remains.");
        // Formatting every member-reference operand walks its declaring type and signature; any
        // exception raised there fails verification.
        foreach (var method in prepared.Types.SelectMany(SelfAndNested).SelectMany(t => t.Methods).Where(m => m.HasBody))
            foreach (var instruction in method.Body.Instructions)
                if (instruction.Operand is MemberReference memberReference) _ = memberReference.ToString();
    }

    /// <summary>
    /// True when the operand is, contains, or is declared by a changed type reference. Method
    /// operands check the declaring type, return type, parameter types and generic method
    /// arguments; field operands check the declaring type and field type. All other operands count
    /// as unchanged.
    /// </summary>
    private static bool ReferencesRetargetedOperand(object? operand, HashSet<int> tokens) => operand switch
    {
        TypeReference type => ReferencesRetargetedType(type, tokens),
        MethodReference method => ReferencesRetargetedType(method.DeclaringType, tokens) || ReferencesRetargetedType(method.ReturnType, tokens)
            || method.Parameters.Any(p => ReferencesRetargetedType(p.ParameterType, tokens)) || method is GenericInstanceMethod g
                && g.GenericArguments.Any(t => ReferencesRetargetedType(t, tokens)),
        FieldReference field => ReferencesRetargetedType(field.DeclaringType, tokens) || ReferencesRetargetedType(field.FieldType, tokens),
        _ => false
    };
    /// <summary>
    /// Reports the scope of the element type, so an array or generic instance shows the assembly of
    /// its underlying type. The member arm covers methods and fields because type references are
    /// matched first.
    /// </summary>
    private static string OperandTarget(object? operand) => operand switch
    {
        TypeReference type => ScopeName(type.GetElementType()) + ":" + type.FullName,
        MemberReference member => ScopeName(member.DeclaringType.GetElementType()) + ":" + member.FullName,
        _ => throw new PreparationException("Unexpected retargeted IL operand.")
    };
    /// <summary>
    /// Recurses through specifications: for List&lt;Foo&gt;[], the array leads to List&lt;Foo&gt;,
    /// which checks List and then the argument Foo, so a changed Foo token makes the whole type
    /// count.
    /// </summary>
    private static bool ReferencesRetargetedType(TypeReference type, HashSet<int> tokens) => tokens.Contains(type.MetadataToken.ToInt32())
        || (type is TypeSpecification specification && (ReferencesRetargetedType(specification.ElementType, tokens)
            || type is GenericInstanceType generic && generic.GenericArguments.Any(t => ReferencesRetargetedType(t, tokens))));
    private static IEnumerable<TypeDefinition> AllTypes(ModuleDefinition module) => module.Types.SelectMany(SelfAndNested);
    /// <summary>
    /// Depth-first, yielding each type before its nested types at any depth.
    /// </summary>
    internal static IEnumerable<TypeDefinition> SelfAndNested(TypeDefinition type) { yield return type; foreach (var nested in type.NestedTypes) foreach (var found in SelfAndNested(nested)) yield return found; }
    /// <summary>
    /// Example: "Outer/Inner" and "Outer+Inner" compare equal; nothing else is normalized.
    /// </summary>
    private static bool SameTypeName(string a, string b) => a.Replace('/', '+') == b.Replace('/', '+');
    /// <summary>
    /// Assembly scopes give their simple assembly name; other scope kinds give their own Name.
    /// </summary>
    private static string ScopeName(TypeReference type) => type.Scope is AssemblyNameReference r ? r.Name : type.Scope.Name;
    /// <summary>
    /// A scope that is not an assembly reference never counts as the same, so it is always
    /// retargeted.
    /// </summary>
    private static bool SameAssembly(IMetadataScope scope, AssemblyNameReference target) => scope is AssemblyNameReference r
        && r.Name == target.Name && r.Version == target.Version && r.Culture == target.Culture && r.PublicKeyToken.SequenceEqual(target.PublicKeyToken);
    /// <summary>
    /// Reads the whole file into memory and returns its SHA-256 as lowercase hex.
    /// </summary>
    private static string Hash(string path) => Hex(SHA256.HashData(File.ReadAllBytes(path)));
    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
