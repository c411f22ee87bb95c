/*
 * Renders method, field and type signatures as strings detailed enough to compare them exactly,
 * unlike the display form built by MetadataNames. The metadata decoder calls back into this
 * provider for each part of a signature. Named types take their text from MetadataNames plus a
 * prefix from the raw type kind. Arrays keep their sizes and lower bounds, and methods keep their
 * required parameter count and raw header byte. Generic parameters are printed by position only,
 * so the generic context is never read.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text.Json;

internal sealed class ExactNames : ISignatureTypeProvider<string, object?>, IConstructedTypeProvider<string>, ISZArrayTypeProvider<string>, ISimpleTypeProvider<string>
{
    private readonly MetadataNames display;
    /// <summary>
    /// Optional callback told of each type reference met while decoding, with the raw kind byte the
    /// signature gave it; TargetAssembly builds its instances without one.
    /// </summary>
    private readonly Action<TypeReferenceHandle, byte>? typeKindUse;
    public ExactNames(MetadataReader reader, Action<TypeReferenceHandle, byte>? typeKindUse = null) { this.typeKindUse = typeKindUse; display = new MetadataNames(reader); }
    /// <summary>
    /// Example: a static method returning void and taking an int and a string gives "Void (Int32,
    /// String) [generic:0; required:2; header:00]", so signatures that differ only in calling
    /// convention or header flags still compare unequal.
    /// </summary>
    public string Method(MethodSignature<string> s) => $"{s.ReturnType} ({string.Join(", ", s.ParameterTypes)}) [generic:{s.GenericParameterCount}; required:{s.RequiredParameterCount}; header:{s.Header.RawValue:x2}]";
    public string Member(MemberReference m) => m.GetKind() == MemberReferenceKind.Field ? m.DecodeFieldSignature(this, null) : Method(m.DecodeMethodSignature(this, null));
    public string Method(MethodDefinition m) => Method(m.DecodeSignature(this, null));
    public string Field(FieldDefinition f) => f.DecodeSignature(this, null);
    /// <summary>
    /// 17 and 18 are the ECMA-335 element type codes for VALUETYPE and CLASS; any other byte is
    /// kept in hex, so raw 0 gives "kind00 N.T".
    /// </summary>
    private static string Kind(string name, byte raw) => raw switch { 17 => "valuetype " + name, 18 => "class " + name, _ => $"kind{raw:x2} " + name };
    /// <summary>
    /// Rank 2 with one declared size 3 and lower bound 0 gives "T[rank:2; sizes:3; lows:0]"; when
    /// no sizes are declared, that list is left empty.
    /// </summary>
    public string GetArrayType(string elementType, ArrayShape shape) => $"{elementType}[rank:{shape.Rank}; sizes:{string.Join(",", shape.Sizes)}; lows:{string.Join(",", shape.LowerBounds)}]";
    public string GetByReferenceType(string elementType) => elementType + "&";
    public string GetFunctionPointerType(MethodSignature<string> signature) => "fnptr " + Method(signature);
    public string GetGenericInstantiation(string genericType, ImmutableArray<string> typeArguments) => genericType + "<" + string.Join(", ", typeArguments) + ">";
    public string GetGenericMethodParameter(object? genericContext, int index) => "!!" + index;
    public string GetGenericTypeParameter(object? genericContext, int index) => "!" + index;
    public string GetModifiedType(string modifier, string unmodifiedType, bool isRequired) => $"{(isRequired ? "modreq" : "modopt")}({modifier}) {unmodifiedType}";
    public string GetPinnedType(string elementType) => elementType + " pinned";
    public string GetPointerType(string elementType) => elementType + "*";
    public string GetPrimitiveType(PrimitiveTypeCode typeCode) => typeCode.ToString();
    public string GetSZArrayType(string elementType) => elementType + "[]";
    public string GetTypeFromDefinition(MetadataReader r, TypeDefinitionHandle h, byte rawTypeKind) => Kind(display.Type(h), rawTypeKind);
    /// <summary>
    /// The callback runs before formatting, once for every reference decoded, repeats included.
    /// </summary>
    public string GetTypeFromReference(MetadataReader r, TypeReferenceHandle h, byte rawTypeKind) { typeKindUse?.Invoke(h, rawTypeKind); return Kind(display.Type(h), rawTypeKind); }
    /// <summary>
    /// Type specifications are decoded recursively through this same provider, with the context
    /// passed along.
    /// </summary>
    public string GetTypeFromSpecification(MetadataReader r, object? context, TypeSpecificationHandle h, byte rawTypeKind) => r.GetTypeSpecification(h).DecodeSignature(this, context);
}
