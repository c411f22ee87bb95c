/*
 * Immutable positional records: a plan groups token-keyed type retargets and member anchors with a
 * string-to-string assembly map, and a result pairs a directory with a hash.
 */
namespace Port.Prepare;

/// <summary>One target-framework type identifier, with its defining assembly.</summary>
public sealed record TypeRetarget(int Token, string Source, string SourceScope, string TargetAssembly);

public sealed record MemberAnchor(int Token, string Parent, string Name, string ExactSignature);

public sealed record RewritePlan(
    string SourceSha256,
    IReadOnlyList<TypeRetarget> Types,
    IReadOnlyList<MemberAnchor> Members,
    IReadOnlyDictionary<string, string> TargetAssemblies,
    string Description);

public sealed record RewriteResult(string OutputDirectory, string PreparedSha256);
