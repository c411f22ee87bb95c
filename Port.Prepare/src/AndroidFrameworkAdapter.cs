/*
 * Rewires a prepared game assembly from its desktop FNA reference to the FNA.NET framework
 * identity, then checks that every type and member it uses from FNA.NET, Port.Bridge or Port.Hooks
 * still resolves. The same source DLL is loaded twice. One copy uses a resolver over the Android
 * framework, bridge and hooks directories, and this copy is modified. The other uses a resolver
 * over the original reference directory, so that each type's class-or-struct kind can be recorded
 * before remapping. A ".abi.json" report is written whether or not the check passes, but the DLL
 * and an updated patch-manifest.json are written only when no failure was collected.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Mono.Cecil;

namespace Port.Prepare;

/// <summary>
/// Converts one verified desktop rewrite into the pinned Android FNA shape.
/// </summary>
/// <remarks>
/// Rewriting is intentionally performed once, against the desktop framework, and then
/// this narrow adaptation step remaps references to the fixed .NET Android framework
/// assembly identity. The intermediate is deterministic and never useful by itself.
/// </remarks>
public static class AndroidFrameworkAdapter
{
    /// <summary>
    /// Preconditions: sourceDll must have exactly one reference named FNA. Its directory must hold
    /// a patch-manifest.json with a string preparedSha256.
    /// </summary>
    public static void Adapt(
        string sourceDll, string outputDll, string frameworkPath, string bridgePath, string hooksPath,
        string originalReferences, params string[] runtimeDirectories)
    {
        using var resolver = new DefaultAssemblyResolver();
        // Each pinned file's directory becomes a search path, so FNA.NET, Port.Bridge and
        // Port.Hooks resolve from the Android set rather than the desktop set.
        resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(frameworkPath))!);
        resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(bridgePath))!);
        resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(hooksPath))!);
        var coreDirectory = Path.GetDirectoryName(typeof(object).Assembly.Location);
        // Adds the running runtime's own directory for base-library references, skipped when the
        // core assembly reports no file location.
        if (coreDirectory is { Length: > 0 }) resolver.AddSearchDirectory(coreDirectory);
        using var framework = AssemblyDefinition.ReadAssembly(frameworkPath,
            new ReaderParameters { AssemblyResolver = resolver });
        // Rejects a wrong framework before either copy of the game is read or anything is written.
        if (framework.Name.Name != "FNA.NET")
            throw new InvalidDataException("Unexpected framework identity.");
        using var mixed = AssemblyDefinition.ReadAssembly(sourceDll,
            new ReaderParameters { AssemblyResolver = resolver });
        using var originalResolver = new DefaultAssemblyResolver();
        originalResolver.AddSearchDirectory(originalReferences);
        // Runtime directories go to both resolvers, so system references resolve the same way on
        // each side of the comparison.
        foreach (var directory in runtimeDirectories)
        {
            resolver.AddSearchDirectory(directory);
            originalResolver.AddSearchDirectory(directory);
        }
        using var original = AssemblyDefinition.ReadAssembly(sourceDll,
            new ReaderParameters { AssemblyResolver = originalResolver });
        // Save each type-kind decision before its Android reference is remapped.
        var originalTypeIsValueType = original.MainModule.GetTypeReferences()
            .Where(type => type.Scope is AssemblyNameReference
                { Name: "FNA" or "Port.Bridge" or "Port.Hooks" })
            .ToDictionary(type => type.FullName, type => type.Resolve().IsValueType, StringComparer.Ordinal);
        // Single throws when the game has no FNA reference or more than one. Only the name,
        // version and public key token are replaced.
        var reference = mixed.MainModule.AssemblyReferences.Single(reference => reference.Name == "FNA");
        reference.Name = framework.Name.Name;
        reference.Version = framework.Name.Version;
        reference.PublicKeyToken = framework.Name.PublicKeyToken;
        var typesChecked = 0;
        var membersChecked = 0;
        var failures = new List<string>();
        // After the remap, former FNA types are scoped to FNA.NET and so pass IsPortType. Their
        // FullName carries no assembly, so it matches the keys recorded from the original.
        foreach (var type in mixed.MainModule.GetTypeReferences().Where(IsPortType))
        {
            try
            {
                var definition = type.Resolve() ?? throw new InvalidDataException("Unresolved type");
                // A type absent from the recorded map throws KeyNotFoundException here, which is
                // caught and recorded like any other mismatch.
                if (definition.IsValueType != originalTypeIsValueType[type.FullName])
                    throw new InvalidDataException("Class/value type kind differs");
                typesChecked++;
            }
            catch (Exception exception)
            {
                // Failures are collected rather than thrown, so one run reports every broken
                // reference at once.
                failures.Add($"{type.FullName}: {exception.Message}");
            }
        }
        // Distinct references are sufficient and avoid counting one method token repeatedly.
        foreach (var member in mixed.MainModule.GetMemberReferences().Where(member => IsPortType(member.DeclaringType)))
        {
            try
            {
                // Only method and field references are expected. Any other kind is recorded as a
                // failure.
                IMemberDefinition? definition = member switch
                {
                    MethodReference method => method.Resolve(),
                    FieldReference field => field.Resolve(),
                    _ => throw new InvalidDataException("Unsupported member reference")
                };
                if (definition is null) throw new InvalidDataException("Unresolved exact member");
                membersChecked++;
            }
            catch (Exception exception)
            {
                failures.Add($"{member.FullName}: {exception.Message}");
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(outputDll)!);
        var abi = new { android = framework.Name.FullName, desktopFramework = Hash(frameworkPath),
            game = Hash(sourceDll), bridge = Hash(bridgePath), hooks = Hash(hooksPath),
            typesChecked, membersChecked, failures };
        // The report is written before the failure check, so a rejected adaptation still leaves
        // its hashes and failure list on disk.
        File.WriteAllText(outputDll + ".abi.json", JsonSerializer.Serialize(abi,
            new JsonSerializerOptions { WriteIndented = true }));
        if (failures.Count != 0)
            throw new InvalidDataException("Android ABI check failed:\n" + string.Join('\n', failures));
        mixed.Write(outputDll);
        // The manifest is read from beside the hooked input and written beside the output, leaving
        // the input's copy unchanged.
        var manifest = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(sourceDll)!, "patch-manifest.json")))!;
        // The desktop hash must be copied before preparedSha256 is overwritten with the hash of
        // the DLL written just above.
        manifest["desktopPreparedSha256"] = manifest["preparedSha256"]!.GetValue<string>();
        manifest["preparedSha256"] = Hash(outputDll);
        manifest["androidFramework"] = framework.Name.FullName;
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(outputDll)!, "patch-manifest.json"), manifest.ToJsonString());
    }

    /// <summary>
    /// GetElementType strips arrays, by-ref and generic instances, so an array of an FNA.NET type
    /// is judged by the scope of its element type.
    /// </summary>
    private static bool IsPortType(TypeReference type) => type.GetElementType().Scope is AssemblyNameReference
        { Name: "FNA.NET" or "Port.Bridge" or "Port.Hooks" };

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        // SHA-256 gives 32 bytes, which become 64 lowercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }
}
