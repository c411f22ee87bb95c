/*
 * Checks that a .NET assembly's SHA-256 matches the first entry of a config manifest, then prints
 * metadata about it: name and version, type and method counts, the methods of a fixed set of named
 * types, assembly references, and external type references grouped by scope. A second path adds a
 * report of framework type references that have no same-named definition in that assembly. A
 * leading --json argument hands the remaining arguments to GameAnalysis.InspectCommand and returns
 * its result.
 */
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text.Json;
using System.Security.Cryptography;
using Port.Analysis;

// This test runs before the argument-count check, so --json skips usage and hash validation; with
// --json alone, args[1..] is empty.
if (args.Length != 0 && args[0] == "--json")
{
    return GameAnalysis.InspectCommand(args[1..]);
}
// Exit code 2 means wrong argument count, while 1 means a rejected input file.
if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("Usage: dotnet run --project tools/inspect_assembly -- <assembly.dll> [replacement.dll]");
    return 2;
}
using var manifest = JsonDocument.Parse(File.ReadAllText("config/supported-versions.json"));
var expectedSha256 = manifest.RootElement.GetProperty("versions")[0].GetProperty("dllSha256").GetString();
// Convert.ToHexString gives uppercase hex, which is why the comparison ignores case.
var actualSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(args[0])));
if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
{
    Console.Error.WriteLine($"Unsupported DLL: SHA-256 {actualSha256.ToLowerInvariant()}; expected {expectedSha256}");
    return 1;
}
using var file = File.OpenRead(args[0]);
using var pe = new PEReader(file);
// A native PE image without CLI metadata has nothing to inspect.
if (!pe.HasMetadata)
{
    Console.Error.WriteLine("File has no .NET metadata.");
    return 1;
}
var md = pe.GetMetadataReader();
var assembly = md.GetAssemblyDefinition();
Console.WriteLine($"Assembly: {md.GetString(assembly.Name)} {assembly.Version}");
Console.WriteLine($"Types: {md.TypeDefinitions.Count}; methods: {md.MethodDefinitions.Count}");
Console.WriteLine("Potential integration anchors:");
foreach (var handle in md.TypeDefinitions)
{
    var type = md.GetTypeDefinition(handle);
    var name = md.GetString(type.Name);
    // Only the simple name is matched, so a type with one of these names in any namespace is
    // listed.
    if (name is "Game1" or "Music" or "InputMgr" or "TrialMgr" or "StorageMgr" or "AchievementMgr" or "CustomMgr")
        Console.WriteLine($"  {md.GetString(type.Namespace)}.{name}: {string.Join(", ", type.GetMethods().Select(method => md.GetString(md.GetMethodDefinition(method).Name)))}");
}
Console.WriteLine("Assembly references:");
foreach (var handle in md.AssemblyReferences)
{
    var reference = md.GetAssemblyReference(handle);
    Console.WriteLine($"  {md.GetString(reference.Name)} {reference.Version}");
}

Console.WriteLine("External type references by assembly:");
// Grouping by ScopeName means nested types are listed under their outermost owner's assembly; groups
// are sorted ordinally by that name.
foreach (var group in md.TypeReferences.Select(handle => md.GetTypeReference(handle)).GroupBy(type => ScopeName(md, type.ResolutionScope)).OrderBy(group => group.Key))
{
    Console.WriteLine($"  {group.Key} ({group.Count()} types)");
    foreach (var type in group.OrderBy(type => md.GetString(type.Namespace)).ThenBy(type => md.GetString(type.Name)))
        Console.WriteLine($"    {md.GetString(type.Namespace)}.{md.GetString(type.Name)}");
}
if (args.Length == 2)
{
    using var other = File.OpenRead(args[1]);
    using var otherPe = new PEReader(other);
    var replacement = otherPe.GetMetadataReader();
    // Each definition becomes a "Namespace.Name" key, the same form built for references below.
    var types = replacement.TypeDefinitions.Select(handle => replacement.GetTypeDefinition(handle))
        .Select(type => replacement.GetString(type.Namespace) + "." + replacement.GetString(type.Name))
        .ToHashSet();
    Console.WriteLine($"Missing XNA types in {Path.GetFileName(args[1])}:");
    foreach (var handle in md.TypeReferences)
    {
        var type = md.GetTypeReference(handle);
        // StartsWith also covers sub-assemblies such as Microsoft.Xna.Framework.Graphics.
        if (ScopeName(md, type.ResolutionScope).StartsWith("Microsoft.Xna.Framework") && !types.Contains(md.GetString(type.Namespace) + "." + md.GetString(type.Name)))
            Console.WriteLine($"  {ScopeName(md, type.ResolutionScope)}: {md.GetString(type.Namespace)}.{md.GetString(type.Name)}");
    }
}
return 0;

// Nested type references recurse up to their outermost enclosing reference's scope; other scope
// kinds, such as a module definition, fall back to the handle kind's name.
static string ScopeName(MetadataReader md, EntityHandle handle) => handle.Kind switch
{
    HandleKind.ModuleReference => md.GetString(md.GetModuleReference((ModuleReferenceHandle)handle).Name),
    HandleKind.TypeReference => ScopeName(md, md.GetTypeReference((TypeReferenceHandle)handle).ResolutionScope),
    HandleKind.AssemblyReference => md.GetString(md.GetAssemblyReference((AssemblyReferenceHandle)handle).Name),
    _ => handle.Kind.ToString()
};
