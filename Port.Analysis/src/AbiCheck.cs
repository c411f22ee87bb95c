/*
 * Checks whether one specific original assembly can be retargeted to FNA, the current .NET runtime
 * and an optional bridge assembly, and writes a JSON report of what binds and what does not. Run
 * parses the arguments and turns expected I/O, metadata and JSON errors into exit code 1. Check
 * first verifies the DLL hash and checks the inventory against the DLL's own metadata, and only
 * then resolves anything. Type references are resolved first into a token-keyed table, which
 * member references, inheritance edges and override slots then reuse through ParentResolution, so
 * the type pass must finish before the others. Validation passes only when every unresolved count
 * and the rewrite-required count are zero, and the exit code follows that result.
 */
using System.Buffers.Binary;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

internal static class AbiCheck
{
    /// <summary>
    /// Command-line entry point: returns 2 for bad usage, 1 for a caught failure or a failed
    /// validation, and 0 when validation passes.
    /// </summary>
    public static int Run(string[] args)
    {
        // Exactly two arguments starting with "--self-test" hand the second argument to
        // AbiFixtureChecks.Run and return its result unchanged.
        if (args.Length == 2 && args[0] == "--self-test") return AbiFixtureChecks.Run(args[1]);
        string versionsPath = "config/supported-versions.json";
        if (args.Length >= 2 && args[^2] == "--versions")
        {
            versionsPath = args[^1]; args = args[..^2];
        }
        // Positions are fixed. For example, "--inventory i.json --dll g.dll --fna FNA.dll --output
        // r.json" is eight items with the output path at index 7, and inserting "--bridge b.dll"
        // before --output makes ten items and moves the output path to index 9.
        var hasBridge = args.Length == 10 && args[6] == "--bridge" && args[8] == "--output";
        // Because && binds tighter than ||, any length other than 8 is rejected unless the
        // ten-item bridge form matched. The --output flag is checked here only for the eight-item
        // form, since hasBridge already checked it at index 8.
        if (args.Length != 8 && !hasBridge || args[0] != "--inventory" || args[2] != "--dll" || args[4] != "--fna" || (args.Length == 8 && args[6] != "--output"))
        {
            Console.Error.WriteLine("Usage: abi_check --inventory <inventory.json> --dll <original.dll> --fna <pinned FNA.dll> [--bridge <Port.Bridge.dll>] --output <report.json>"); return 2;
        }
        // Only the listed exception types become a message and exit code 1; any other exception
        // propagates out of Run.
        try { return Check(args[1], args[3], args[5], hasBridge ? args[7] : null, hasBridge ? args[9] : args[7], versionsPath); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or BadImageFormatException or JsonException or ArgumentException or InvalidOperationException or NotSupportedException)
        { Console.Error.WriteLine("ABI check failed: " + ex.Message); return 1; }
    }

    /// <summary>
    /// Produces the report and returns 0 on pass or 1 on fail. Runtime binding probes run only when
    /// runtimeAssemblies is null, and targetRuntime defaults to the running framework's
    /// description.
    /// </summary>
    internal static int Check(string inventoryPath, string dllPath, string fnaPath, string? bridgePath, string outputPath,
        string versionsPath, IReadOnlyList<string>? runtimeAssemblies = null, string? targetRuntime = null)
    {
        using var versionsDoc = JsonDocument.Parse(File.ReadAllText(versionsPath));
        // Only the first entry of the "versions" array is used as the supported version.
        var expected = versionsDoc.RootElement.GetProperty("versions")[0];
        var expectedOriginal = expected.GetProperty("dllSha256").GetString();
        var dllBytes = File.ReadAllBytes(dllPath); var originalActual = Hash(dllBytes);
        // This comparison ignores case, but the later inventory check against originalActual is
        // exact, so the inventory must hold the lowercase hex that Hash produces.
        if (!originalActual.Equals(expectedOriginal, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsupported original DLL SHA-256 " + originalActual);
        using var inventoryDoc = JsonDocument.Parse(File.ReadAllText(inventoryPath)); var inventory = inventoryDoc.RootElement;
        // Rejects an inventory that is not schema 1 or that names a supported version, DLL hash or
        // XAP hash different from the first versions entry.
        if (inventory.GetProperty("schemaVersion").GetInt32() != 1 || inventory.GetProperty("supportedVersion").GetString() != expected.GetProperty("id").GetString() || inventory.GetProperty("input").GetProperty("dllSha256").GetString() != originalActual || inventory.GetProperty("input").GetProperty("xapSha256").GetString() != expected.GetProperty("xapSha256").GetString()) throw new InvalidDataException("Inventory does not identify the verified original DLL");
        // The PE reader parses the same in-memory bytes that were hashed, so the metadata examined
        // is exactly the verified file.
        using var peReader = new PEReader(new MemoryStream(dllBytes, writable: false));
        var md = peReader.GetMetadataReader();
        var n = new MetadataNames(md); var exact = new ExactNames(md);
        // Throws before any resolution if the inventory's counts, tokens or recorded names diverge
        // from the metadata.
        VerifyInventory(inventory, md, n);
        // Maps each type token to the raw signature element bytes it appears with; these are used
        // below to compare class and valuetype use.
        var typeKindUses = AuditSignatureTypeKinds(md);
        using var catalog = new TargetCatalog(fnaPath, bridgePath, runtimeAssemblies);
        var typeResults = new Dictionary<int, Resolution>();
        // ToArray forces this projection immediately, which fills typeResults. ParentResolution in
        // the later passes reads typeResults and would find nothing if this projection stayed
        // lazy.
        var typeRefs = inventory.GetProperty("typeRefs").EnumerateArray().Select(row =>
        {
            var token = row.GetProperty("token").GetInt32();
            var name = row.GetProperty("name").GetString()!;
            var scope = row.GetProperty("scope").GetString()!;
            var result = ResolveType(name, scope, catalog, bridgePath is not null);
            var uses = typeKindUses.GetValueOrDefault(token) ?? [];
            // 17 (0x11) and 18 (0x12) are the ECMA-335 VALUETYPE and CLASS element types. A type
            // used as valuetype must resolve to a value type, one used as class must resolve to a
            // reference type, and any other recorded byte also fails. The target is kept for the
            // report, but the status becomes unresolved.
            if (result.Target is not null && uses.Any(kind => kind is not (17 or 18) || (kind == 17) != result.Target.IsValueType))
                result = new(
                    "unresolved",
                    "unresolved",
                    "CLI class/valuetype signature kind differs from target definition",
                    result.Target,
                    result.ProposedTarget ?? "guarded type rewrite");
            // Add throws on a repeated token, but VerifyInventory has already rejected duplicate
            // tokens.
            typeResults.Add(token, result);
            // Signature uses are sorted and then named, so a set {0x12, 0x11} is written as
            // ["valuetype", "class"].
            return new { token, source = name, scope, category = result.Category, status = result.Status, targetAssembly = result.Target?.Assembly.Name, targetType = result.Target?.Name, originalSignatureUses = uses.Order().Select(v => v switch { 0x11 => "valuetype", 0x12 => "class", _ => $"unknown-{v:x2}" }).ToArray(), result.Reason, result.ProposedTarget };
        }).ToArray();
        // Maps each source type reference's formatted name to its token, so ParentResolution can
        // find a parent by name when it is not a plain type reference. ToDictionary throws if two
        // references format to the same name.
        var sourceTypeRefs = md.TypeReferences.ToDictionary(n.Type, h => MetadataTokens.GetToken(h), StringComparer.Ordinal);
        // Holds the names of types defined in the original assembly; a parent whose name appears
        // here is treated as internal.
        var sourceDefinitions = md.TypeDefinitions.Select(n.Type).ToHashSet(StringComparer.Ordinal);
        var memberRefs = inventory.GetProperty("memberRefs").EnumerateArray().Select(row =>
        {
            var token = row.GetProperty("token").GetInt32();
            var member = md.GetMemberReference(MetadataTokens.MemberReferenceHandle(token));
            var name = md.GetString(member.Name); var parent = n.Entity(member.Parent); var kind = member.GetKind(); var signature = n.MemberSignature(member); var exactSig = exact.Member(member);
            // This one member may exist on the target with its exact signature yet still need a
            // behavioural rewrite, so it is flagged independently of its resolution status.
            var rewriteRequired = parent == "System.IO.IsolatedStorage.IsolatedStorageFile" && name == "GetUserStoreForApplication";
            var parentResult = ParentResolution(member.Parent, md, n, sourceTypeRefs, sourceDefinitions, typeResults);
            // Members of a rank-two array (parent text ending in "[,]") are checked by
            // VerifyArrayIntrinsic instead of a target lookup. Null means the member is not such
            // an intrinsic.
            bool? arrayIntrinsic = member.Parent.Kind == HandleKind.TypeSpecification && parent.EndsWith("[,]", StringComparison.Ordinal)
                ? VerifyArrayIntrinsic(member, md, n, parent)
                : null;
            var inheritedMembers = new List<string>();
            TargetType? match = null;
            // Searches the resolved parent and then its target base chain for members with the
            // same name and kind. It records every candidate and stops at the first one whose
            // exact signature equals this reference's.
            if (parentResult.Status == "verified" && parentResult.Target is not null)
                foreach (var candidateType in WalkBases(parentResult.Target, catalog))
                {
                    foreach (var (candidateSignature, candidateText) in candidateType.Members(name, kind))
                    {
                        inheritedMembers.Add($"{candidateType.Assembly.Name}:{candidateType.Name} {candidateText}");
                        if (candidateSignature == exactSig) { match = candidateType; break; }
                    }
                    if (match is not null) break;
                }
            // For add_ and remove_ methods, the matched type must also declare an event named by
            // the suffix after the first underscore, whose matching accessor has this name. For
            // example, "add_Tapped" needs an event "Tapped" whose Add is "add_Tapped". When
            // nothing matched, this value is null.
            bool? accessorPairFound = kind == MemberReferenceKind.Method && (name.StartsWith("add_", StringComparison.Ordinal) || name.StartsWith("remove_", StringComparison.Ordinal))
                ? match?.Events().Any(e => (name.StartsWith("add_", StringComparison.Ordinal) ? e.Add : e.Remove) == name && e.Name == name[(name.IndexOf('_') + 1)..])
                : null;
            // Precedence: the array intrinsic outcome comes first, then an internal parent, then a
            // signature match whose accessor check did not fail; everything else is unresolved.
            var status = arrayIntrinsic is true ? "verified"
                : arrayIntrinsic is false ? "unresolved"
                : parentResult.Status == "internal" ? "internal"
                : match is not null && accessorPairFound is not false ? "verified" : "unresolved";
            // The reason follows the same order. It tells a match on a base type apart from one on
            // the parent's own target, and falls back to the parent's reason when the parent
            // itself did not verify.
            var reason = status == "internal" ? "Member parent is defined in the original assembly" :
                arrayIntrinsic is true ? "Verified rank-two CLI array intrinsic signature" :
                arrayIntrinsic is false ? "Invalid rank-two CLI array intrinsic signature" :
                status == "verified" && match != parentResult.Target ? "Exact metadata signature found on target base type" :
                status == "verified" ? "Exact metadata signature found on target type" :
                parentResult.Status != "verified" ? parentResult.Reason :
                accessorPairFound is false ? "Accessor signature exists, but matching event metadata is absent" :
                inheritedMembers.Count == 0 ? "No target member with this name and kind" : "Target member name exists, but full signature differs";
            // Only the first twelve candidate members are written. Verified array intrinsics
            // report the runtime core library as the target assembly and the array type itself as
            // the target type.
            return new { token, parent, name, kind = kind.ToString(), signature, exactSignature = exactSig, category = arrayIntrinsic is true ? ".NET runtime" : status == "verified" ? parentResult.Category : status == "internal" ? "internal" : "unresolved", status, targetAssembly = arrayIntrinsic is true ? "System.Private.CoreLib" : match?.Assembly.Name, targetType = arrayIntrinsic is true ? parent : match?.Name, accessorPairFound, inheritedMembers = inheritedMembers.Take(12).ToArray(), reason,
                semanticStatus = rewriteRequired ? "rewrite-required" : "signature-only",
                proposedTarget = rewriteRequired ? "Port.Bridge desktop save service" : status != "unresolved" ? null : arrayIntrinsic is false ? "runtime adaptation" : parentResult.ProposedTarget ?? (parentResult.Category == "FNA" ? "Port.Bridge or guarded rewrite" : "runtime adaptation") };
        }).ToArray();
        // For every type defined in the original assembly, resolves the base type and each
        // implemented interface through the same parent lookup that member references use.
        var inheritance = md.TypeDefinitions.Select(h =>
        {
            var definition = md.GetTypeDefinition(h);
            var type = n.Type(h);
            var relationships = new List<Relationship>();
            void Add(EntityHandle reference, string kind)
            {
                // A nil base, as on interfaces, adds no relationship.
                if (reference.IsNil) return;
                var resolved = ParentResolution(reference, md, n, sourceTypeRefs, sourceDefinitions, typeResults);
                // If the target's interface flag disagrees with how the type is used, for example
                // a class listed as an implemented interface, the relationship becomes unresolved.
                // A null target keeps the parent's own result.
                var kindMatches = resolved.Target is null || (kind == "interface") == resolved.Target.IsInterface;
                relationships.Add(new Relationship(kind, n.Entity(reference), kindMatches ? resolved.Category : "unresolved", kindMatches ? resolved.Status : "unresolved", resolved.Target?.Assembly.Name, kindMatches ? resolved.Reason : "Target class/interface kind differs"));
            }
            Add(definition.BaseType, "base");
            foreach (var implementation in definition.GetInterfaceImplementations())
                Add(md.GetInterfaceImplementation(implementation).Interface, "interface");
            return new { type, relationships };
        }).ToArray();
        // Virtual methods without NewSlot override an inherited slot, and only these are checked.
        var virtualSlots = md.MethodDefinitions.Select(h => (handle: h, definition: md.GetMethodDefinition(h)))
            .Where(x => x.definition.Attributes.HasFlag(MethodAttributes.Virtual) && !x.definition.Attributes.HasFlag(MethodAttributes.NewSlot))
            .Select(x =>
            {
                var signature = exact.Method(x.definition);
                var name = md.GetString(x.definition.Name);
                var baseType = md.GetTypeDefinition(x.definition.GetDeclaringType()).BaseType;
                var internalSlot = false;
                // Walks the base types defined in the original assembly. If one of them declares a
                // virtual method with the same name and exact signature, the slot is satisfied
                // internally.
                while (baseType.Kind == HandleKind.TypeDefinition)
                {
                    var baseDefinition = md.GetTypeDefinition((TypeDefinitionHandle)baseType);
                    if (baseDefinition.GetMethods().Any(mh =>
                    {
                        var m = md.GetMethodDefinition(mh);
                        return md.GetString(m.Name) == name && exact.Method(m) == signature && m.Attributes.HasFlag(MethodAttributes.Virtual);
                    }))
                    {
                        internalSlot = true; break;
                    }
                    // The loop stops at the first base that is not a TypeDefinition, which is a
                    // reference, a specification or nil, and that handle is what gets resolved
                    // against the target.
                    baseType = baseDefinition.BaseType;
                }
                // When the chain ends in a nil base, ParentResolution reports internal with no
                // target, so targetSlot is false and the slot is unresolved.
                var baseResult = internalSlot ? null : ParentResolution(baseType, md, n, sourceTypeRefs, sourceDefinitions, typeResults);
                // Looks for a virtual method with the same name and exact signature anywhere on
                // the target base chain, reading each candidate through its own assembly's reader
                // and exact formatter.
                var targetSlot = baseResult?.Target is not null && WalkBases(baseResult.Target, catalog).Any(t => t.Definition.GetMethods().Any(mh =>
                {
                    var m = t.Assembly.Reader.GetMethodDefinition(mh);
                    return t.Assembly.Reader.GetString(m.Name) == name && t.Assembly.Exact.Method(m) == signature && m.Attributes.HasFlag(MethodAttributes.Virtual);
                }));
                return new { token = MetadataTokens.GetToken(x.handle), type = n.Type(x.definition.GetDeclaringType()), name, signature,
                    status = internalSlot ? "internal" : targetSlot ? "verified" : "unresolved",
                    reason = internalSlot ? "Exact virtual slot exists in original assembly" : targetSlot ? "Exact virtual slot exists on target base chain" : "No exact virtual slot found on target base chain" };
            }).ToArray();
        // Keyed by member reference token, so each generic method instantiation can take on the
        // status of the method it instantiates.
        var memberStatuses = memberRefs.ToDictionary(x => x.token, x => x.status);
        var methodSpecs = Enumerable.Range(1, md.GetTableRowCount(TableIndex.MethodSpec)).Select(MetadataTokens.MethodSpecificationHandle).Select(h =>
        {
            var spec = md.GetMethodSpecification(h);
            // The generic arguments are decoded twice: once with the readable formatter and once
            // with the exact formatter, and both are reported.
            var originalArgs = spec.DecodeSignature<string, object?>(n, null).ToArray();
            var resolvedArgs = spec.DecodeSignature<string, object?>(exact, null).ToArray();
            // Arity is the number of generic parameters declared by the instantiated method. Any
            // other handle kind yields -1, which never equals an argument count.
            var arity = spec.Method.Kind switch
            {
                HandleKind.MethodDefinition => md.GetMethodDefinition((MethodDefinitionHandle)spec.Method).DecodeSignature<string, object?>(n, null).GenericParameterCount,
                HandleKind.MemberReference => md.GetMemberReference((MemberReferenceHandle)spec.Method).DecodeMethodSignature<string,object?>(n,null).GenericParameterCount,
                _ => -1
            };
            // Instantiations of methods defined in the assembly count as internal. Member
            // references take the status computed above, and an unresolved one makes the
            // instantiation unresolved even when the counts agree.
            var methodStatus = spec.Method.Kind == HandleKind.MemberReference ? memberStatuses[MetadataTokens.GetToken(spec.Method)] : "internal";
            // For example, a method with two generic parameters instantiated with two arguments
            // verifies, while the same method with one argument does not.
            var arityCompatible = arity == originalArgs.Length && methodStatus != "unresolved";
            var status = arityCompatible ? "verified" : "unresolved";
            return new { token = MetadataTokens.GetToken(h), method = n.Member(spec.Method), originalArgs, resolvedArgs, methodToken = MetadataTokens.GetToken(spec.Method), status, reason = arityCompatible ? "Generic argument count matches resolved method arity" : "Generic method instantiation has unresolved method or wrong argument count" };
        }).ToArray();
        // Events, fields and properties are listed for the report only; they carry no status and
        // do not affect validation.
        var events = md.EventDefinitions.Select(h => { var d = md.GetEventDefinition(h); return new { token = MetadataTokens.GetToken(h), name = md.GetString(d.Name), type = n.Entity(d.Type) }; }).ToArray();
        var fields = md.FieldDefinitions.Select(h => { var d = md.GetFieldDefinition(h); return new { token = MetadataTokens.GetToken(h), parent = n.Type(d.GetDeclaringType()), name = md.GetString(d.Name), signature = d.DecodeSignature<string, object?>(n, null), exactSignature = exact.Field(d) }; }).ToArray();
        // A property signature decodes into a method-shaped signature, so the exact method
        // formatter renders it.
        var properties = md.PropertyDefinitions.Select(h => { var d = md.GetPropertyDefinition(h); var sig = d.DecodeSignature<string, object?>(exact, null); return new { token = MetadataTokens.GetToken(h), name = md.GetString(d.Name), exactSignature = exact.Method(sig) }; }).ToArray();
        var assemblyRefs = inventory.GetProperty("assemblyRefs").EnumerateArray().Select(row =>
        {
            var name = row.GetProperty("name").GetString()!;
            // Fixed mapping from reference name to target category and strategy text; any name not
            // listed is treated as an FNA target.
            var targetCategory = name switch { "mscorlib" or "System" => ".NET 10 runtime assemblies", "Microsoft.Phone" or "Microsoft.Devices.Sensors" => "Port.Bridge", "Microsoft.Xna.Framework.GamerServices" => "FNA + Port.Bridge", _ => "FNA" };
            var strategy = name switch { "mscorlib" or "System" => "Retarget 2.0.5.0 Silverlight identity to verified .NET 10 implementation assemblies; review isolated storage calls", "Microsoft.Phone" or "Microsoft.Devices.Sensors" => "Retarget phone-only types and members to authored Port.Bridge shims", "Microsoft.Xna.Framework.GamerServices" => "Split core XNA types to FNA and missing GamerServices types to Port.Bridge", _ => "Retarget XNA 4.0 identity and all dependent metadata signatures to pinned FNA" };
            return new { token = row.GetProperty("token").GetInt32(), name, version = row.GetProperty("version").GetString(), targetCategory, strategy };
        }).ToArray();
        // Collects unresolved types, unresolved members and rewrite-required members. A member
        // that is both unresolved and rewrite-required appears twice, once per action.
        var plannedRewrites = typeRefs.Where(x => x.status == "unresolved").Select(x => new { action = "type-shim-or-rewrite", token = x.token, source = x.source, targetAssembly = x.ProposedTarget, reason = x.Reason })
            .Concat(memberRefs.Where(x => x.status == "unresolved").Select(x => new { action = "member-shim-or-rewrite", token = x.token, source = x.parent + "::" + x.name + " " + x.signature, targetAssembly = x.proposedTarget, reason = x.reason }))
            .Concat(memberRefs.Where(x => x.semanticStatus == "rewrite-required").Select(x => new { action = "runtime-behavior-rewrite", token = x.token, source = x.parent + "::" + x.name + " " + x.signature, targetAssembly = x.proposedTarget, reason = "Application-scoped isolated storage lacks desktop application identity" })).ToArray();
        var unresolvedTypes = typeRefs.Count(x => x.status == "unresolved"); var unresolvedMembers = memberRefs.Count(x => x.status == "unresolved");
        var unresolvedSlots = virtualSlots.Count(x => x.status == "unresolved"); var unresolvedMethodSpecs = methodSpecs.Count(x => x.status == "unresolved");
        var unresolvedInheritance = inheritance.Sum(x => x.relationships.Count(r => r.status == "unresolved"));
        var semanticLimitations = memberRefs.Count(x => x.semanticStatus == "rewrite-required");
        // Validation is "pass" only when all five unresolved counts and the rewrite-required count
        // are zero, so any reference to the isolated storage member fails validation. The tool
        // label depends on whether a bridge was given, and runtime probes run only when no runtime
        // assembly list was passed in.
        var report = new
        {
            schemaVersion = 1, tool = bridgePath is null ? "abi_check 0.4.0" : "abi_check 0.5.0", supportedVersion = expected.GetProperty("id").GetString(),
            input = new { dllSha256 = originalActual, inventorySha256 = Hash(File.ReadAllBytes(inventoryPath)), fnaSha256 = Hash(File.ReadAllBytes(fnaPath)), fnaSource = "FNA", bridgeSha256 = bridgePath is null ? null : Hash(File.ReadAllBytes(bridgePath)), targetRuntime = targetRuntime ?? RuntimeInformation.FrameworkDescription },
            counts = new { assemblyRefs = assemblyRefs.Length, typeRefs = typeRefs.Length, memberRefs = memberRefs.Length, methodSpecs = methodSpecs.Length, events = events.Length, fields = fields.Length, properties = properties.Length,
              unresolvedTypeRefs = unresolvedTypes, unresolvedMemberRefs = unresolvedMembers, unresolvedVirtualSlots = unresolvedSlots, unresolvedInheritance, unresolvedMethodSpecs,
              semanticLimitations, plannedRewrites = plannedRewrites.Length },
            validation = unresolvedTypes + unresolvedMembers + unresolvedSlots + unresolvedInheritance + unresolvedMethodSpecs + semanticLimitations == 0 ? "pass" : "fail",
            runtimeProbes = runtimeAssemblies is null ? ProbeRuntimeBindings(inventory.GetProperty("assemblyRefs")) : Array.Empty<object>(),
            fileSystemProbe = new[] { new { memberReference = "System.IO.IsolatedStorage.IsolatedStorageFile::GetUserStoreForApplication", status = "Exact member exists, but desktop use requires a ClickOnce/Silverlight application identity; use an authored desktop save service", source = "https://learn.microsoft.com/en-us/dotnet/api/system.io.isolatedstorage.isolatedstoragefile.getuserstoreforapplication" } },
              assemblyRefs, plannedRewrites, types = typeRefs, members = memberRefs, inheritance, virtualSlots, methodSpecs, events, fields, properties
        };
        // The JSON is indented and ends with a newline. It is written as UTF-8 without a byte
        // order mark, after the output directory is created.
        var output = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }) + "\n";
        var fullPath = Path.GetFullPath(outputPath); Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!); File.WriteAllText(fullPath, output, new UTF8Encoding(false));
        Console.WriteLine("ABI report: " + fullPath);
        Console.WriteLine($"Type refs {typeRefs.Length}, member refs {memberRefs.Length}, unresolved: types {unresolvedTypes}, members {unresolvedMembers}, slots {unresolvedSlots}, inheritance {unresolvedInheritance}, method specs {unresolvedMethodSpecs}");
        Console.WriteLine("Validation: " + report.validation);
        return report.validation == "pass" ? 0 : 1;
    }

    /// <summary>
    /// The lowercase property names serialize unchanged as the fields of each inheritance entry.
    /// </summary>
    private sealed record Relationship(string kind, string source, string category, string status, string? targetAssembly, string reason);
    /// <summary>
    /// Target can be set even when Status is unresolved, as after a class/valuetype mismatch.
    /// ProposedTarget names where a missing definition should come from.
    /// </summary>
    private sealed record Resolution(string Category, string Status, string Reason, TargetType? Target, string? ProposedTarget = null);
    /// <summary>
    /// The category is chosen from the scope: a scope starting with "Microsoft.Xna.Framework" goes
    /// to FNA, mscorlib or System goes to the runtime, and anything else goes to Port.Bridge.
    /// Port.Bridge is searched only when a bridge assembly was given, so a "Microsoft.Phone" type
    /// without a bridge has no matches and is unresolved with "Port.Bridge" proposed.
    /// </summary>
    private static Resolution ResolveType(string name, string scope, TargetCatalog catalog, bool withBridge)
    {
        var category = scope.StartsWith("Microsoft.Xna.Framework", StringComparison.Ordinal) ? "FNA" :
            (scope is "mscorlib" or "System" ? "runtime" : "Port.Bridge");
        var matches = category == "Port.Bridge" ? (withBridge ? catalog.Find(name, "Port.Bridge").ToArray() : []) : catalog.Find(name, category).ToArray();
        // GamerServices types that FNA does not define fall back to the bridge when one is
        // present.
        if (matches.Length == 0 && withBridge && category == "FNA" && name.StartsWith("Microsoft.Xna.Framework.GamerServices.", StringComparison.Ordinal))
            matches = catalog.Find(name, "Port.Bridge").ToArray();
        // Exactly one definition verifies the type, and a match from the "runtime" category is
        // reported as ".NET runtime".
        if (matches.Length == 1) return new(matches[0].Assembly.Category == "runtime" ? ".NET runtime" : matches[0].Assembly.Category, "verified", "Type definition found in the specified target category", matches[0]);
        var proposed = category == "Port.Bridge" || name.StartsWith("Microsoft.Xna.Framework.GamerServices.", StringComparison.Ordinal) ?
            "Port.Bridge" : (category == "FNA" ? "Port.Bridge or guarded rewrite" : "runtime adaptation");
        // More than one match is reported as ambiguous and lists the paths of every candidate
        // assembly.
        return new("unresolved", "unresolved", matches.Length > 1 ? "Ambiguous target type definitions: " + string.Join(", ", matches.Select(t => t.Assembly.Path)) :
            (category == "Port.Bridge" ? "Phone-only type; bridge contract has not been implemented" : "Type definition absent from " + category), null, proposed);
    }

    /// <summary>
    /// Requires the results table to be filled by the type pass. A parent that is a type reference
    /// returns that cached Resolution, so members, bases and slots share its classification.
    /// </summary>
    private static Resolution ParentResolution(EntityHandle parent, MetadataReader md, MetadataNames n,
        Dictionary<string, int> typeRefs, HashSet<string> definitions, Dictionary<int, Resolution> results)
    {
        if (parent.IsNil) return new("internal", "internal", "No external parent", null);
        // A parent that is a method definition, meaning a vararg call site, is also internal.
        if (parent.Kind is HandleKind.TypeDefinition or HandleKind.MethodDefinition) return new("internal", "internal", "Parent is defined in original assembly", null);
        var parentName = n.Entity(parent);
        // A type specification is looked up by its text before the first '<', so a formatted
        // generic instantiation A<B> is looked up as A.
        if (parent.Kind == HandleKind.TypeSpecification) parentName = parentName.Split('<')[0];
        if (definitions.Contains(parentName)) return new("internal", "internal", "Parent is defined in original assembly", null);
        if (parent.Kind == HandleKind.TypeReference)
        {
            var parentToken = MetadataTokens.GetToken(parent);
            // Direct token lookup comes first for plain type references.
            if (results.TryGetValue(parentToken, out var direct)) return direct;
        }
        // Otherwise it falls back to the name-to-token map, which covers type specifications built
        // on an external generic type.
        if (typeRefs.TryGetValue(parentName, out var token) && results.TryGetValue(token, out var result)) return result;
        return new("unresolved", "unresolved", "Cannot identify external parent type " + parentName + " from Prompt 1 type references", null);
    }

    /// <summary>
    /// Lazily yields the start type and then each base returned by catalog.FindBase until null. The
    /// seen set, keyed by assembly and type name, ends the walk if a type repeats.
    /// </summary>
    private static IEnumerable<TargetType> WalkBases(TargetType start, TargetCatalog catalog)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var current = start; current is not null && seen.Add(current.Assembly.Name + ":" + current.Name); current = catalog.FindBase(current)) yield return current;
    }

    /// <summary>
    /// Accepts only instance, non-generic methods whose first two parameters are Int32 and whose
    /// name and shape fit a rank-two array.
    /// </summary>
    private static bool VerifyArrayIntrinsic(MemberReference member, MetadataReader reader, MetadataNames names, string parent)
    {
        if (member.GetKind() != MemberReferenceKind.Method) return false;
        var s = member.DecodeMethodSignature<string, object?>(names, null);
        if (!s.Header.IsInstance || s.GenericParameterCount != 0) return false;
        // The element type is the parent text without its "[,]" suffix. For "Single[,]",
        // Get(Int32, Int32) must return Single, Set(Int32, Int32, Single) must return Void, and
        // Address must return "Single&".
        var element = parent[..^3]; var p = s.ParameterTypes.ToArray();
        if (p.Length < 2 || p[0] != "Int32" || p[1] != "Int32") return false;
        return reader.GetString(member.Name) switch
        {
            ".ctor" => p.Length == 2 && s.ReturnType == "Void",
            "Get" => p.Length == 2 && s.ReturnType == element,
            "Set" => p.Length == 3 && p[2] == element && s.ReturnType == "Void",
            "Address" => p.Length == 2 && s.ReturnType == element + "&",
            _ => false
        };
    }

    /// <summary>
    /// Asks the running runtime's loader to bind the full identity of each mscorlib or System
    /// reference in the inventory.
    /// </summary>
    private static object[] ProbeRuntimeBindings(JsonElement assemblyRows) =>
        assemblyRows.EnumerateArray()
            .Where(row => row.GetProperty("name").GetString() is "mscorlib" or "System")
            .Select(row =>
            {
                var name = row.GetProperty("name").GetString()!;
                var version = row.GetProperty("version").GetString()!;
                var token = row.GetProperty("publicKeyOrToken").GetString()!;
                var request = $"{name}, Version={version}, Culture=neutral, PublicKeyToken={token}";
                string? bound = null; string? error = null;
                // "exact-bound" requires the loaded FullName to equal the request string character
                // for character; any other loaded identity counts as redirected. Only the three
                // listed load exceptions are recorded as errors.
                try { bound = Assembly.Load(request).FullName; }
                catch (Exception ex) when (ex is FileNotFoundException or FileLoadException or BadImageFormatException)
                { error = ex.GetType().Name + ": " + ex.Message; }
                return new
                {
                    requestedAssembly = request,
                    boundIdentity = bound,
                    error,
                    status = bound == null ? "unbound" : bound == request ? "exact-bound" : "redirected-to-different-identity",
                    reason = "The full 2.0.5.0 Silverlight identity still requires a guarded rewrite; this probe does not load the original game"
                };
            })
            .ToArray();

    /// <summary>
    /// Decodes every signature in the assembly with a provider that reports each type handle
    /// together with its raw element byte, and collects the bytes into a set per token. Tokens
    /// never seen in a signature have no entry.
    /// </summary>
    private static Dictionary<int, HashSet<byte>> AuditSignatureTypeKinds(MetadataReader md)
    {
        var kinds = new Dictionary<int, HashSet<byte>>();
        var provider = new ExactNames(md, (h, raw) =>
        {
            var token = MetadataTokens.GetToken(h);
            // Creates the set on a token's first use.
            if (!kinds.TryGetValue(token, out var uses)) kinds[token] = uses = [];
            uses.Add(raw);
        });
        foreach (var h in md.FieldDefinitions) md.GetFieldDefinition(h).DecodeSignature(provider, null);
        foreach (var h in md.MethodDefinitions) md.GetMethodDefinition(h).DecodeSignature(provider, null);
        foreach (var h in md.MemberReferences) provider.Member(md.GetMemberReference(h));
        foreach (var h in md.PropertyDefinitions) md.GetPropertyDefinition(h).DecodeSignature(provider, null);
        // TypeSpec, MethodSpec and StandAloneSig rows are enumerated by row number, from 1 to the
        // table's row count.
        foreach (var h in Enumerable.Range(1, md.GetTableRowCount(TableIndex.TypeSpec)).Select(MetadataTokens.TypeSpecificationHandle))
            md.GetTypeSpecification(h).DecodeSignature(provider, null);
        foreach (var h in Enumerable.Range(1, md.GetTableRowCount(TableIndex.MethodSpec)).Select(MetadataTokens.MethodSpecificationHandle))
            md.GetMethodSpecification(h).DecodeSignature(provider, null);
        foreach (var handle in Enumerable.Range(1, md.GetTableRowCount(TableIndex.StandAloneSig)).Select(MetadataTokens.StandaloneSignatureHandle))
        {
            var standalone = md.GetStandaloneSignature(handle);
            var reader = md.GetBlobReader(standalone.Signature);
            // The first blob byte is the calling convention. A low nibble of 0x07 marks an
            // ECMA-335 local variable signature, and anything else is decoded as a method
            // signature. A separate blob reader is used, so decoding still starts at the beginning
            // of the blob.
            var convention = reader.ReadByte();
            if ((convention & 0x0f) == 0x07) standalone.DecodeLocalSignature(provider, null);
            else standalone.DecodeMethodSignature(provider, null);
        }
        return kinds;
    }

    /// <summary>
    /// Checks that the inventory mirrors the metadata: the row counts, then exact token coverage,
    /// then every recorded field, row by row. Any difference throws InvalidDataException, which Run
    /// reports as exit code 1.
    /// </summary>
    private static void VerifyInventory(JsonElement root, MetadataReader md, MetadataNames n)
    {
        RequireCount(root, "assemblyRefs", md.AssemblyReferences.Count);
        RequireCount(root, "typeRefs", md.TypeReferences.Count);
        RequireCount(root, "memberRefs", md.MemberReferences.Count);
        // Fails on a duplicate token or on any token missing from, or extra to, the metadata
        // table.
        static void TokenCoverage(JsonElement rows, IEnumerable<int> expected, string name)
        {
            var actual = rows.EnumerateArray().Select(row => row.GetProperty("token").GetInt32()).ToArray();
            if (actual.Distinct().Count() != actual.Length || !actual.ToHashSet().SetEquals(expected))
                throw new InvalidDataException($"Inventory {name} token coverage differs from original metadata");
        }
        TokenCoverage(root.GetProperty("assemblyRefs"), md.AssemblyReferences.Select(h => MetadataTokens.GetToken(h)), "assemblyRefs");
        TokenCoverage(root.GetProperty("typeRefs"), md.TypeReferences.Select(h => MetadataTokens.GetToken(h)), "typeRefs");
        TokenCoverage(root.GetProperty("memberRefs"), md.MemberReferences.Select(h => MetadataTokens.GetToken(h)), "memberRefs");
        foreach (var row in root.GetProperty("assemblyRefs").EnumerateArray())
        {
            var a = md.GetAssemblyReference(MetadataTokens.AssemblyReferenceHandle(row.GetProperty("token").GetInt32()));
            // A nil culture is compared as an empty string.
            var culture = a.Culture.IsNil ? "" : md.GetString(a.Culture);
            // The public key or token is compared as lowercase hex, and the version is compared in
            // its default four-part text form.
            if (md.GetString(a.Name) != row.GetProperty("name").GetString() || a.Version.ToString() != row.GetProperty("version").GetString() ||
                culture != row.GetProperty("culture").GetString() || Convert.ToHexString(md.GetBlobBytes(a.PublicKeyOrToken)).ToLowerInvariant() != row.GetProperty("publicKeyOrToken").GetString())
                throw new InvalidDataException("Inventory assembly reference differs from original metadata");
        }
        foreach (var row in root.GetProperty("typeRefs").EnumerateArray())
        {
            var expected = md.GetTypeReference(MetadataTokens.TypeReferenceHandle(row.GetProperty("token").GetInt32()));
            // The type's formatted name and resolution scope must equal the inventory text
            // ordinally.
            if (n.Type(MetadataTokens.TypeReferenceHandle(row.GetProperty("token").GetInt32())) != row.GetProperty("name").GetString() ||
                n.Scope(expected.ResolutionScope) != row.GetProperty("scope").GetString())
                throw new InvalidDataException("Inventory type reference differs from original metadata");
        }
        foreach (var row in root.GetProperty("memberRefs").EnumerateArray())
        {
            var expected = md.GetMemberReference(MetadataTokens.MemberReferenceHandle(row.GetProperty("token").GetInt32()));
            // The parent, name, reference kind and formatted signature must all equal the
            // inventory row.
            if (n.Entity(expected.Parent) != row.GetProperty("parent").GetString() || md.GetString(expected.Name) != row.GetProperty("name").GetString() ||
                expected.GetKind().ToString() != row.GetProperty("kind").GetString() || n.MemberSignature(expected) != row.GetProperty("signature").GetString())
                throw new InvalidDataException("Inventory member reference differs from original metadata");
        }
    }

    /// <summary>
    /// Lowercase hex SHA-256, the form used for every hash stored in the report.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Throws when the named inventory array's length differs from the metadata count.
    /// </summary>
    internal static void RequireCount(JsonElement root, string name, int expected)
    {
        if (root.GetProperty(name).GetArrayLength() != expected)
            throw new InvalidDataException("Inventory " + name + " count differs from original metadata");
    }

    /// <summary>
    /// Applies the same duplicate and set-equality rule as the token coverage check inside
    /// VerifyInventory.
    /// </summary>
    internal static void RequireTokens(JsonElement rows, IEnumerable<int> expected, string name)
    {
        var actual = rows.EnumerateArray().Select(row => row.GetProperty("token").GetInt32()).ToArray();
        if (actual.Distinct().Count() != actual.Length || !actual.ToHashSet().SetEquals(expected))
            throw new InvalidDataException("Inventory " + name + " token coverage differs from original metadata");
    }
}
