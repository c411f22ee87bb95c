/*
 * Builds readable names for types, members and scopes from one assembly's metadata, and acts as a
 * signature provider that renders decoded types as text. Type names are built recursively, with
 * nested types joined to their declaring type by "+" and top-level types prefixed by their
 * namespace. Entity, Member and the private formatters call each other to handle any handle kind,
 * and method signatures are decoded back through this same object. NeedsAdaptation uses the same
 * lookups to decide whether a call token points at a member of an external type whose assembly
 * matches one of a fixed set of name prefixes.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal sealed class MetadataNames : ISignatureTypeProvider<string, object?>, IConstructedTypeProvider<string>, ISZArrayTypeProvider<string>, ISimpleTypeProvider<string>
{
    private readonly MetadataReader metadata;

    public MetadataNames(MetadataReader md) => metadata = md;
    /// <summary>
    /// Example: type Inner nested in Outer in namespace N gives "N.Outer+Inner"; a top-level type
    /// with an empty namespace gives just its name, with no leading dot.
    /// </summary>
    public string Type(TypeDefinitionHandle h) { var d = metadata.GetTypeDefinition(h); var o = d.GetDeclaringType().IsNil ? metadata.GetString(d.Namespace) : Type(d.GetDeclaringType()); return (o.Length == 0 ? "" : o + (d.GetDeclaringType().IsNil ? "." : "+")) + metadata.GetString(d.Name); }
    /// <summary>
    /// A reference whose resolution scope is another type reference is nested, so it is joined with
    /// "+"; any other scope means a top-level name qualified by its namespace.
    /// </summary>
    public string Type(TypeReferenceHandle h) { var r = metadata.GetTypeReference(h); var o = r.ResolutionScope.Kind == HandleKind.TypeReference ? Type((TypeReferenceHandle)r.ResolutionScope) : metadata.GetString(r.Namespace); return (o.Length == 0 ? "" : o + (r.ResolutionScope.Kind == HandleKind.TypeReference ? "+" : ".")) + metadata.GetString(r.Name); }
    /// <summary>
    /// Follows nested type references outward until it reaches the assembly or module that defines
    /// them; a type in this module gives "local module", and any other kind falls back to its kind
    /// name.
    /// </summary>
    public string Scope(EntityHandle h) => h.Kind switch { HandleKind.AssemblyReference => metadata.GetString(metadata.GetAssemblyReference((AssemblyReferenceHandle)h).Name), HandleKind.ModuleReference => metadata.GetString(metadata.GetModuleReference((ModuleReferenceHandle)h).Name), HandleKind.TypeReference => Scope(metadata.GetTypeReference((TypeReferenceHandle)h).ResolutionScope), HandleKind.ModuleDefinition => "local module", _ => h.Kind.ToString() };
    /// <summary>
    /// Handles any entity kind: method-like handles go through Member, type specifications are
    /// decoded as signatures, and unlisted kinds yield only their kind name.
    /// </summary>
    public string Entity(EntityHandle h) => h.Kind switch { HandleKind.TypeDefinition => Type((TypeDefinitionHandle)h), HandleKind.TypeReference => Type((TypeReferenceHandle)h), HandleKind.TypeSpecification => metadata.GetTypeSpecification((TypeSpecificationHandle)h).DecodeSignature(this, null), HandleKind.MethodDefinition or HandleKind.MemberReference or HandleKind.MethodSpecification => Member(h), HandleKind.ModuleReference => metadata.GetString(metadata.GetModuleReference((ModuleReferenceHandle)h).Name), _ => h.Kind.ToString() };
    public string Member(EntityHandle h) => h.Kind switch { HandleKind.MethodDefinition => Method((MethodDefinitionHandle)h), HandleKind.MemberReference => Reference((MemberReferenceHandle)h), HandleKind.MethodSpecification => MethodSpec((MethodSpecificationHandle)h), _ => Entity(h) };
    /// <summary>
    /// Produces text like "N.T::Name Void (Int32) [generic:0; cc:Default]".
    /// </summary>
    private string Method(MethodDefinitionHandle h) { var m = metadata.GetMethodDefinition(h); return $"{Type(m.GetDeclaringType())}::{metadata.GetString(m.Name)} {MethodSignature(m.DecodeSignature(this, null))}"; }
    private string Reference(MemberReferenceHandle h) { var m = metadata.GetMemberReference(h); return $"{Entity(m.Parent)}::{metadata.GetString(m.Name)} {MemberSignature(m)}"; }
    /// <summary>
    /// The underlying method is named first, then the instantiation arguments are appended, e.g.
    /// "N.T::M ... &lt;Int32&gt;".
    /// </summary>
    private string MethodSpec(MethodSpecificationHandle h) { var m = metadata.GetMethodSpecification(h); return Member(m.Method) + "<" + string.Join(", ", m.DecodeSignature(this, null)) + ">"; }
    public string MemberSignature(MemberReference m) => m.GetKind() == MemberReferenceKind.Field ? m.DecodeFieldSignature(this, null) : MethodSignature(m.DecodeMethodSignature(this, null));
    /// <summary>
    /// Unlike the exact form, this shows the calling convention and omits the required count and
    /// raw header, so it stays readable for display and matching.
    /// </summary>
    public string MethodSignature(MethodSignature<string> s) => $"{s.ReturnType} ({string.Join(", ", s.ParameterTypes)}) [generic:{s.GenericParameterCount}; cc:{s.Header.CallingConvention}]";
    /// <summary>
    /// Takes a raw metadata token such as an IL call operand; tokens that are not method
    /// definitions, member references or method specifications give an empty string.
    /// </summary>
    public string TokenMember(int token) { var h = MetadataTokens.EntityHandle(token); return h.Kind is HandleKind.MethodDefinition or HandleKind.MemberReference or HandleKind.MethodSpecification ? Member(h) : ""; }
    /// <summary>
    /// A generic method instantiation is first unwrapped to its method. Only member references can
    /// match: one whose parent is a type reference matches when that reference's assembly name
    /// starts with one of the listed prefixes, and one whose parent is a type specification matches
    /// when its rendered text contains "Microsoft.Xna". Method definitions and all other parents
    /// return false.
    /// </summary>
    public bool NeedsAdaptation(int token) { var h = MetadataTokens.EntityHandle(token); if (h.Kind == HandleKind.MethodSpecification) h = metadata.GetMethodSpecification((MethodSpecificationHandle)h).Method; if (h.Kind != HandleKind.MemberReference) return false; var parent = metadata.GetMemberReference((MemberReferenceHandle)h).Parent; if (parent.Kind == HandleKind.TypeReference) { string scope = Scope(metadata.GetTypeReference((TypeReferenceHandle)parent).ResolutionScope); return scope is not null && (scope.StartsWith("Microsoft.Xna.Framework", StringComparison.Ordinal) || scope.StartsWith("Microsoft.Phone", StringComparison.Ordinal) || scope.StartsWith("Microsoft.Devices", StringComparison.Ordinal)); } return parent.Kind == HandleKind.TypeSpecification && Entity(parent).Contains("Microsoft.Xna", StringComparison.Ordinal); }

    /// <summary>
    /// Only the rank is kept, so rank 2 gives "T[,]"; sizes and lower bounds are dropped.
    /// </summary>
    public string GetArrayType(string elementType, ArrayShape shape) => elementType + "[" + new string(',', shape.Rank - 1) + "]";
    public string GetByReferenceType(string elementType) => elementType + "&";
    public string GetFunctionPointerType(MethodSignature<string> signature) => "fnptr " + MethodSignature(signature);
    public string GetGenericInstantiation(string genericType, ImmutableArray<string> typeArguments) => genericType + "<" + string.Join(", ", typeArguments) + ">";
    public string GetGenericMethodParameter(object? genericContext, int index) => "!!" + index;
    public string GetGenericTypeParameter(object? genericContext, int index) => "!" + index;
    public string GetModifiedType(string modifier, string unmodifiedType, bool isRequired) => $"{(isRequired ? "modreq" : "modopt")}({modifier}) {unmodifiedType}";
    public string GetPinnedType(string elementType) => elementType + " pinned";
    public string GetPointerType(string elementType) => elementType + "*";
    public string GetPrimitiveType(PrimitiveTypeCode typeCode) => typeCode.ToString();
    public string GetSZArrayType(string elementType) => elementType + "[]";
    /// <summary>
    /// The raw type kind is ignored here, so value types and classes render the same.
    /// </summary>
    public string GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind) => Type(handle);
    public string GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind) => Type(handle);
    public string GetTypeFromSpecification(MetadataReader reader, object? genericContext, TypeSpecificationHandle handle, byte rawTypeKind) => reader.GetTypeSpecification(handle).DecodeSignature(this, genericContext);
}
