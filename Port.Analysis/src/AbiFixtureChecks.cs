/*
 * Loads a fixture assembly and checks that the analysis's name and signature formatting keeps
 * apart the ABI features it must see: generic fields, same-name overloads, generic method arity,
 * byref-return modifiers, events, nested and derived generic types, method instantiations and
 * generic constructors. Each check goes through Require, which throws on the first false
 * condition. The catch in Run turns that, or any lookup failure such as Single finding zero or
 * several matches, into one error line and exit code 1. Success prints one summary line and
 * returns 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;

internal static class AbiFixtureChecks
{
    public static int Run(string path)
    {
        try
        {
            using var fixture = new TargetAssembly(path, "fixture");
            var md = fixture.Reader;
            var n = fixture.Names;
            var exact = fixture.Exact;
            // Single throws if the fixture holds no type with this name or more than one, and Run
            // reports that as a failure.
            var box = md.TypeDefinitions.Single(h => n.Type(h) == "Abi.Fixtures.Box`1");
            var target = new TargetType(fixture, box, n.Type(box));
            // "!0" is the formatted form of the type's first generic parameter, so this passes
            // only if Value is typed by that parameter and not by a concrete type.
            Require(target.Definition.GetFields().Any(h =>
                md.GetString(md.GetFieldDefinition(h).Name) == "Value" &&
                exact.Field(md.GetFieldDefinition(h)) == "!0"), "generic field signature");

            var echo = target.Members("Echo", MemberReferenceKind.Method).ToArray();
            // Both Echo overloads share a name, so only distinct signature strings tell them
            // apart.
            Require(echo.Length == 2 && echo[0].Signature != echo[1].Signature, "same-name overloads require full signatures");
            var convert = target.Members("Convert", MemberReferenceKind.Method).Single();
            Require(convert.Signature.Contains("!!0") && convert.Signature.Contains("generic:1"), "generic method arity and arguments");
            // The readonly byref return carries a required modifier, so the two signatures differ
            // only if the formatting keeps that modifier.
            Require(
                target.Members("ReadOnlyRef", MemberReferenceKind.Method).Single().Signature
                != target.Members("MutableRef", MemberReferenceKind.Method).Single().Signature,
                "required modifier on readonly byref return");
            Require(target.Events().Any(e => e.Name == "Changed" &&
                e.Handler.Contains("EventHandler`1") && e.Add == "add_Changed" && e.Remove == "remove_Changed"),
                "event metadata and accessors");
            Require(md.TypeDefinitions.Any(h => n.Type(h) == "Abi.Fixtures.Box`1+Nested"), "nested generic type");
            var derived = md.TypeDefinitions.Single(h => n.Type(h) == "Abi.Fixtures.Derived");
            Require(n.Entity(md.GetTypeDefinition(derived).BaseType) == "Abi.Fixtures.Base`1<Int32>", "generic inheritance");
            // Reads the MethodSpec table's row count directly instead of a formatted name.
            Require(md.GetTableRowCount(TableIndex.MethodSpec) > 0, "generic method instantiation");
            Require(target.Members(".ctor", MemberReferenceKind.Method).Any(x => x.Signature.Contains("Void (!0)")), "generic constructor");
            Console.WriteLine("ABI_FIXTURES_OK: overloads, generic field/method/constructor, modifiers, event, nested type, inheritance, instantiation");
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("ABI fixture check failed: " + error.Message);
            return 1;
        }
    }

    /// <summary>
    /// The description becomes the exception message, so Run's error line names the check that
    /// failed.
    /// </summary>
    private static void Require(bool condition, string description)
    {
        if (!condition)
            throw new InvalidDataException(description);
    }
}
