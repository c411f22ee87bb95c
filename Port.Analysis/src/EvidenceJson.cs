/*
 * Verifies an input by SHA-256 against the first entry of a versions JSON file, either a XAP
 * archive plus the DLL inside it or the DLL alone, then reads the DLL's CLI metadata and emits an
 * indented JSON report. The report lists assembly, type and member references, per-type
 * inheritance and override data, per-method virtual-slot semantics, every call-like IL instruction
 * with its resolved target, and string literals that look like asset paths. Run wraps RunChecked
 * so expected I/O, format and argument errors give exit code 1, while bad usage gives 2. Names and
 * signatures come from MetadataNames, and ReadIl decodes the IL.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal static class EvidenceJson
{
    /// <summary>
    /// Only the listed exception types become exit code 1; any other exception propagates to the
    /// caller.
    /// </summary>
    public static int Run(string[] args)
    {
        try
        {
            return RunChecked(args);
        }
        catch (Exception error) when (error is IOException || error is InvalidDataException ||
                                      error is BadImageFormatException || error is JsonException ||
                                      error is ArgumentException || error is NotSupportedException)
        {
            Console.Error.WriteLine("inspection failed: " + error.Message);
            return 1;
        }
    }

    internal static int RunChecked(string[] args)
    {
        string versionPath = "config/supported-versions.json";
        // The --versions pair counts only as the final two arguments and is stripped here, so
        // ["--dll","a.dll","--versions","v.json"] becomes ["--dll","a.dll"] before the shape
        // check.
        if (args.Length >= 2 && args[^2] == "--versions")
        {
            versionPath = args[^1];
            args = args[..^2];
        }
        if ((args.Length != 2 && args.Length != 4) || (args[0] is not ("--dll" or "--xap")) ||
            (args.Length == 4 && args[2] != "--output"))
        {
            Console.Error.WriteLine("Usage: --json (--dll <original.dll> | --xap <original.xap>) [--output <report.json>]");
            return 2;
        }
        using var supported = JsonDocument.Parse(File.ReadAllText(versionPath));
        // Only the first entry of the "versions" array is used.
        var version = supported.RootElement.GetProperty("versions")[0];
        string expectedXap = version.GetProperty("xapSha256").GetString()!;
        string expectedPayload = version.GetProperty("dllSha256").GetString()!;
        // These stay null for DLL input and serialize as null in the report.
        int? xapEntryCount = null;
        long? xapBytes = null;
        byte[] payload;
        if (args[0] == "--xap")
        {
            // The whole archive's hash is checked before it is opened; entry count and summed
            // uncompressed sizes are then compared to the config.
            Check("XAP", Hash(File.ReadAllBytes(args[1])), expectedXap);
            using (var archive = ZipFile.OpenRead(args[1]))
            {
                xapEntryCount = archive.Entries.Count;
                xapBytes = archive.Entries.Sum(e => e.Length);
                if (xapEntryCount != version.GetProperty("xapEntries").GetInt32() ||
                    xapBytes != version.GetProperty("xapUncompressedBytes").GetInt64())
                    throw new InvalidDataException("Supported XAP has unexpected entry count or uncompressed size");
                // The entry is matched by exact, case-sensitive full path at the archive root.
                var dllEntry = archive.Entries.SingleOrDefault(e => e.FullName == "ZombiesWP7.dll") ??
                               throw new InvalidDataException("ZombiesWP7.dll missing from supported XAP");
                using var source = dllEntry.Open();
                using var copy = new MemoryStream();
                // Copying into memory lets the payload hash and the PEReader use the same bytes
                // after the archive is disposed.
                source.CopyTo(copy);
                payload = copy.ToArray();
            }
        }
        else
        {
            payload = File.ReadAllBytes(args[1]);
        }
        // The DLL hash is checked in both modes, so an --xap run verifies both the archive and the
        // embedded DLL.
        Check("DLL", Hash(payload), expectedPayload);
        using var peReader = new PEReader(new MemoryStream(payload));
        if (!peReader.HasMetadata) throw new BadImageFormatException("No CLI metadata");
        MetadataReader md = peReader.GetMetadataReader();
        var names = new MetadataNames(md);
        var asm = md.GetAssemblyDefinition();
        // The assembly name and version are checked as well as the hash.
        if (md.GetString(asm.Name) != "ZombiesWP7" || asm.Version.ToString() != "1.0.0.0")
            throw new InvalidDataException("Unexpected assembly identity");

        var refs = md.AssemblyReferences.Select(h =>
        {
            var r = md.GetAssemblyReference(h);
            return new
            {
                token = MetadataTokens.GetToken(h),
                name = md.GetString(r.Name),
                version = r.Version.ToString(),
                culture = r.Culture.IsNil ? "" : md.GetString(r.Culture),
                publicKeyOrToken = Convert.ToHexString(md.GetBlobBytes(r.PublicKeyOrToken)).ToLowerInvariant()
            };
        }).ToArray();

        var typeRefs = md.TypeReferences.Select(h =>
        {
            var r = md.GetTypeReference(h);
            return new
            {
                token = MetadataTokens.GetToken(h),
                name = names.Type(h),
                scope = names.Scope(r.ResolutionScope)
            };
        }).ToArray();

        var memberRefs = md.MemberReferences.Select(h =>
        {
            var r = md.GetMemberReference(h);
            return new
            {
                token = MetadataTokens.GetToken(h),
                parent = names.Entity(r.Parent),
                name = md.GetString(r.Name),
                kind = r.GetKind().ToString(),
                signature = names.MemberSignature(r)
            };
        }).ToArray();

        var types = md.TypeDefinitions.Select(h =>
        {
            var t = md.GetTypeDefinition(h);
            var interfaces = t.GetInterfaceImplementations()
                .Select(i => names.Entity(md.GetInterfaceImplementation(i).Interface)).ToArray();
            var overrides = t.GetMethodImplementations().Select(i =>
            {
                var row = md.GetMethodImplementation(i);
                return new { body = names.Member(row.MethodBody), declaration = names.Member(row.MethodDeclaration) };
            }).ToArray();
            // A virtual method without NewSlot reuses an inherited slot, an implicit override kept
            // apart from the explicit MethodImpl overrides above.
            var slots = t.GetMethods().Where(mh =>
            {
                var ma = md.GetMethodDefinition(mh).Attributes;
                return ma.HasFlag(MethodAttributes.Virtual) && !ma.HasFlag(MethodAttributes.NewSlot);
            }).Select(mh => names.Member(mh)).ToArray();
            return new
            {
                type = names.Type(h),
                @base = t.BaseType.IsNil ? null : names.Entity(t.BaseType),
                interfaces,
                overrides,
                reuseSlotImplementations = slots
            };
        }).ToArray();

        var methods = md.MethodDefinitions.Select(h =>
        {
            var m = md.GetMethodDefinition(h);
            // Each method gets one of three labels: nonvirtual, new-slot (virtual with NewSlot),
            // or reuse-slot (virtual without it).
            var slot = m.Attributes.HasFlag(MethodAttributes.Virtual)
                ? (m.Attributes.HasFlag(MethodAttributes.NewSlot) ? "new-slot" : "reuse-slot")
                : "nonvirtual";
            return new
            {
                token = MetadataTokens.GetToken(h),
                declaringType = names.Type(m.GetDeclaringType()),
                name = md.GetString(m.Name),
                signature = names.MethodSignature(m.DecodeSignature(names, null)),
                attributes = m.Attributes.ToString(),
                virtualSemantics = slot,
                rva = m.RelativeVirtualAddress
            };
        }).ToArray();

        var calls = new List<object>();
        var resources = new List<object>();
        foreach (var handle in md.MethodDefinitions)
        {
            var m = md.GetMethodDefinition(handle);
            // A zero RVA means no IL body exists to scan, as for abstract or runtime-provided
            // methods.
            if (m.RelativeVirtualAddress == 0) continue;
            var instructions = ReadIl(peReader.GetMethodBody(m.RelativeVirtualAddress).GetILBytes()
                                      ?? throw new BadImageFormatException("Missing IL bytes for a method body"));
            string caller = $"{names.Type(m.GetDeclaringType())}::{md.GetString(m.Name)} {names.MethodSignature(m.DecodeSignature(names, null))}";
            // Computed once per method: if any call targets a ContentManager::Load member, every
            // ldstr in that method is recorded below, not only path-like ones.
            bool loadsContent = instructions.Any(i => i.Opcode is "call" or "callvirt" && i.Metadata is int value &&
                names.TokenMember(value).Contains("ContentManager::Load", StringComparison.Ordinal));
            foreach (var i in instructions)
            {
                // Metadata is set only for method and string operands, so this keeps call-like
                // opcodes that carry a method token.
                if (i.Opcode is "call" or "callvirt" or "newobj" or "ldftn" or "ldvirtftn" && i.Metadata is int member)
                {
                    string resolved = names.TokenMember(member);
                    calls.Add(new
                    {
                        caller,
                        ilOffset = i.Offset,
                        opcode = i.Opcode,
                        target = member,
                        resolved,
                        requiresGameAdaptation = names.NeedsAdaptation(member)
                    });
                }
                if (i.Opcode == "ldstr" && i.Metadata is int token)
                {
                    // Masking the low 24 bits drops the token's table byte and leaves the offset
                    // into the user-string heap.
                    string literal = md.GetUserString(MetadataTokens.UserStringHandle(token & 0x00FFFFFF));
                    // Without a Load call, a literal is kept only when it ends in .xnb or .wma or
                    // holds a slash or backslash; for example "ui/button" qualifies through its
                    // '/'.
                    if (loadsContent || literal.EndsWith(".xnb", StringComparison.OrdinalIgnoreCase) ||
                        literal.EndsWith(".wma", StringComparison.OrdinalIgnoreCase) ||
                        literal.Contains('/') || literal.Contains('\\'))
                        resources.Add(new { caller, ilOffset = i.Offset, literal,
                            why = loadsContent ? "method calls ContentManager.Load" : "path or asset extension" });
                }
            }
        }
        const int reportVersion = 1;
        // Anonymous-type property names become the JSON keys as written; the "strings" count is
        // the number of resource-evidence entries, and a trailing newline is appended.
        string report = JsonSerializer.Serialize(new
        {
            schemaVersion = reportVersion,
            supportedVersion = version.GetProperty("id").GetString(),
            input = new { xapSha256 = expectedXap, dllSha256 = expectedPayload,
                            dllBytes = payload.Length, source = args[0] == "--xap" ? "verified XAP" : "verified extracted DLL",
                            xapEntries = xapEntryCount, xapUncompressedBytes = xapBytes },
            assembly = new { name = md.GetString(asm.Name), version = asm.Version.ToString(),
                             mvid = md.GetGuid(md.GetModuleDefinition().Mvid).ToString() },
            tables = new { types = md.TypeDefinitions.Count, methods = md.MethodDefinitions.Count,
                           assemblyReferences = refs.Length, typeReferences = typeRefs.Length,
                           memberReferences = memberRefs.Length, calls = calls.Count,
                           strings = resources.Count },
            assemblyRefs = refs,
            typeRefs,
            memberRefs,
            inheritance = types,
            methodSlots = methods,
            directCalls = calls,
            resourceEvidence = resources
        }, new JsonSerializerOptions { WriteIndented = true }) + "\n";
        if (args.Length == 2)
        {
            Console.Write(report);
        }
        else
        {
            // Creates the output's parent directory first, so an --output path into a new folder
            // works.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[3]))!);
            File.WriteAllText(args[3], report);
            // The printed hash covers the report's UTF-8 bytes, which match the file because
            // WriteAllText writes UTF-8 without a BOM by default.
            Console.WriteLine($"Wrote {args[3]} (SHA-256 {Hash(Encoding.UTF8.GetBytes(report))})");
        }
        return 0;
    }

    /// <summary>
    /// Lowercase hex, the same form used for the hashes in the report.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    private static void Check(string kind, string actual, string expected)
    {
        // The comparison ignores case, so the config may store the expected hashes in upper- or
        // lower-case hex.
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Unsupported {kind}: SHA-256 {actual}; expected {expected}");
    }

    /// <summary>
    /// Builds an opcode table from the public static OpCode fields of OpCodes, keyed by 16-bit
    /// value, then walks the body and returns each instruction's offset, name and, for method or
    /// string operands only, its metadata token.
    /// </summary>
    private static List<(int Offset, string Opcode, int? Metadata)> ReadIl(byte[] il)
    {
        var opcodes = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.FieldType == typeof(OpCode)).Select(f => (OpCode)f.GetValue(null)!)
            .ToDictionary(o => (ushort)o.Value);
        var result = new List<(int, string, int?)>();
        var span = il.AsSpan();
        for (int offset = 0; offset < span.Length;)
        {
            int opcodeOffset = offset;
            ushort value = span[offset++];
            // 0xFE marks a two-byte opcode; combining it with the next byte matches OpCode.Value
            // cast to ushort, so ceq becomes 0xFE01.
            if (value == 0xFE) value = (ushort)(0xFE00 | span[offset++]);
            if (!opcodes.TryGetValue(value, out OpCode op)) throw new BadImageFormatException($"Unknown IL opcode 0x{value:X4}");
            // Operand sizes follow the operand type; branch targets, tokens and 32-bit numbers
            // take 4 bytes.
            int operandSize = op.OperandType switch
            {
                OperandType.InlineNone => 0,
                OperandType.ShortInlineBrTarget or OperandType.ShortInlineI or OperandType.ShortInlineVar => 1,
                OperandType.InlineVar => 2,
                OperandType.InlineI8 or OperandType.InlineR => 8,
                OperandType.InlineBrTarget or OperandType.InlineField or OperandType.InlineI or OperandType.InlineMethod or
                OperandType.InlineSig or OperandType.InlineString or OperandType.InlineTok or OperandType.InlineType or
                OperandType.ShortInlineR => 4,
                OperandType.InlineSwitch => 4 + 4 * BinaryPrimitives.ReadInt32LittleEndian(span.Slice(offset, 4)),
                _ => throw new BadImageFormatException($"Unknown operand type {op.OperandType}")
            };
            // Stops on a body that ends partway through an operand instead of reading past it.
            if (offset + operandSize > span.Length) throw new BadImageFormatException("Truncated IL operand");
            // Tokens of other kinds, such as fields or types, are not kept, but their bytes are
            // still skipped by operandSize.
            int? metadata = op.OperandType is OperandType.InlineMethod or OperandType.InlineString
                ? BinaryPrimitives.ReadInt32LittleEndian(span.Slice(offset, 4)) : null;
            offset += operandSize;
            result.Add((opcodeOffset, op.Name ?? "?", metadata));
        }
        return result;
    }
}
