/*
 * Loads a set of target assemblies and indexes their type definitions by full name for lookups
 * during ABI checking. FNA is always loaded first and must match a pinned name and version. An
 * optional bridge assembly comes next, followed by runtime assemblies from an explicit list or,
 * when none is given, from the host's trusted platform list. Each TargetAssembly keeps its file
 * and PE reader open until disposed, because TargetType and name lookups read metadata lazily
 * through them. Dispose must run once lookups are done.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text.Json;

internal sealed class TargetCatalog : IDisposable
{
    private readonly List<TargetAssembly> assemblies = new();
    /// <summary>
    /// Keyed by full type name; each list keeps every definition with that name across all loaded
    /// assemblies, so duplicates are preserved, and Find tells them apart by category.
    /// </summary>
    private readonly Dictionary<string, List<TargetType>> types = new(StringComparer.Ordinal);

    public TargetCatalog(string fnaPath, string? bridgePath = null, IReadOnlyList<string>? runtimeAssemblies = null)
    {
        Add(fnaPath, "FNA");
        // Add appends in order, so index 0 is FNA and, when a bridge is given, index 1 is the
        // bridge.
        var fna = assemblies[0];
        if (fna.Name != "FNA" || fna.Reader.GetAssemblyDefinition().Version.ToString() != "26.11.0.0")
        { Dispose(); throw new InvalidDataException("Target is not the pinned FNA 26.11 managed assembly"); }
        if (bridgePath is not null)
        {
            Add(bridgePath, "Port.Bridge");
            if (assemblies[1].Name != "Port.Bridge") { Dispose(); throw new InvalidDataException("Bridge target is not Port.Bridge"); }
        }
        // Paths are deduplicated case-insensitively and sorted ordinally, so load order, and with
        // it the order of each name's list, is stable across runs.
        foreach (var runtime in (runtimeAssemblies ?? ((string?)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES"))?.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            ?? throw new InvalidOperationException(".NET trusted platform assembly list unavailable")).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal))
            if (!string.Equals(Path.GetFullPath(runtime), Path.GetFullPath(fnaPath), StringComparison.OrdinalIgnoreCase)) Add(runtime, "runtime");
    }

    private void Add(string path, string category)
    {
        var a = new TargetAssembly(path, category);
        assemblies.Add(a);
        foreach (var h in a.Reader.TypeDefinitions)
        {
            var name = a.Names.Type(h);
            // The first definition of a name creates its list; later ones with the same name are
            // appended.
            if (!types.TryGetValue(name, out var list)) types[name] = list = new();
            list.Add(new TargetType(a, h, name));
        }
    }

    public IReadOnlyList<TargetType> Find(string name, string category) =>
        types.TryGetValue(name, out var list) ? list.Where(t => t.Assembly.Category == category).ToArray() : Array.Empty<TargetType>();

    public TargetType? FindBase(TargetType type)
    {
        string? name = type.BaseName;
        if (name is null) return null;
        // Generic base types render with their arguments, e.g. "N.Base`1<Int32>", so only the part
        // before "<" is used as the lookup key.
        name = name.Split('<')[0];
        // The search order is the type's own category, then FNA, then runtime, and the first match
        // in load order wins.
        return Find(name, type.Assembly.Category).FirstOrDefault() ?? Find(name, "FNA").FirstOrDefault() ?? Find(name, "runtime").FirstOrDefault();
    }

    public void Dispose()
    {
        foreach (var assembly in assemblies)
            assembly.Dispose();
    }
}

internal sealed class TargetAssembly : IDisposable
{
    private readonly FileStream stream;
    private readonly PEReader pe;
    public MetadataReader Reader { get; }
    public MetadataNames Names { get; }
    public ExactNames Exact { get; }
    public string Name { get; }
    public string Category { get; }
    public string Path { get; }

    public TargetAssembly(string path, string category)
    {
        // The stream stays open for this object's lifetime because the PE reader and metadata
        // reader read from it lazily.
        Path = path; Category = category; stream = File.OpenRead(path); pe = new PEReader(stream);
        Reader = pe.GetMetadataReader(); Names = new MetadataNames(Reader); Exact = new ExactNames(Reader); Name = Reader.GetString(Reader.GetAssemblyDefinition().Name);
    }

    public void Dispose() { pe.Dispose(); stream.Dispose(); }
}

internal sealed record TargetType(TargetAssembly Assembly, TypeDefinitionHandle Handle, string Name)
{
    public TypeDefinition Definition => Assembly.Reader.GetTypeDefinition(Handle);
    /// <summary>
    /// Null when the type has no base, as with interfaces and System.Object.
    /// </summary>
    public string? BaseName => Definition.BaseType.IsNil ? null : Assembly.Names.Entity(Definition.BaseType);
    public bool IsInterface => Definition.Attributes.HasFlag(TypeAttributes.ClassSemanticsMask);
    /// <summary>
    /// Only the direct base is checked, so a type counts as a value type when it derives straight
    /// from System.ValueType or System.Enum.
    /// </summary>
    public bool IsValueType => BaseName is "System.ValueType" or "System.Enum";

    /// <summary>
    /// Lazily yields every method or field with the given name, so each overload appears
    /// separately, as an exact signature paired with a display signature. Any kind other than
    /// Method is handled as a field, and for fields both strings hold just the field type.
    /// </summary>
    public IEnumerable<(string Exact, string Signature)> Members(string name, MemberReferenceKind kind)
    {
        var reader = Assembly.Reader;
        if (kind == MemberReferenceKind.Method)
            foreach (var handle in Definition.GetMethods())
            { var m = reader.GetMethodDefinition(handle); if (reader.GetString(m.Name) == name) yield return (Assembly.Exact.Method(m), Assembly.Names.MethodSignature(m.DecodeSignature(Assembly.Names, null))); }
        else
            foreach (var handle in Definition.GetFields())
            { var f = reader.GetFieldDefinition(handle); if (reader.GetString(f.Name) == name) yield return (Assembly.Exact.Field(f), f.DecodeSignature(Assembly.Names, null)); }
    }

    public IEnumerable<(string Name, string Handler, string? Add, string? Remove)> Events()
    {
        var reader = Assembly.Reader;
        foreach (var handle in Definition.GetEvents())
        {
            var e = reader.GetEventDefinition(handle);
            var a = e.GetAccessors();
            // Adder and remover are reported by method name, or as null when the event does not
            // define that accessor.
            yield return (reader.GetString(e.Name), Assembly.Names.Entity(e.Type), a.Adder.IsNil ? null : reader.GetString(reader.GetMethodDefinition(a.Adder).Name), a.Remover.IsNil ? null : reader.GetString(reader.GetMethodDefinition(a.Remover).Name));
        }
    }
}
