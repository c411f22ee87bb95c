/*
 * Static entry points that forward to the metadata inspection and ABI-check tools, converting a
 * failed inspection into an exception and checking ABI inputs before delegating.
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

namespace Port.Analysis;

public static class GameAnalysis
{
    public static int InspectCommand(string[] args) => EvidenceJson.Run(args);
    public static int AbiCommand(string[] args) => AbiCheck.Run(args);

    /// <summary>
    /// The paths are passed as command-line style options, so the inspection tool parses them
    /// exactly as it would parse a real command line.
    /// </summary>
    public static void WriteInventory(string xap, string versions, string output)
    {
        // Any nonzero exit code is treated as failure, and no inventory result is returned to the
        // caller.
        if (EvidenceJson.RunChecked(new[] { "--xap", xap, "--output", output, "--versions", versions }) != 0)
            throw new InvalidDataException("Game metadata inspection failed.");
    }

    public static int WriteAbiReport(string inventory, string originalDll, string fna, string bridge, string output, string versions, IReadOnlyList<string> runtimeAssemblies, string targetRuntime)
    {
        // An empty runtime list or a blank runtime identity is rejected before checking, so the
        // catalog never falls back to the runtime the tool itself runs on.
        if (runtimeAssemblies.Count == 0 || string.IsNullOrWhiteSpace(targetRuntime))
            throw new ArgumentException("An explicit target runtime catalog and identity are required.");
        return AbiCheck.Check(inventory, originalDll, fna, bridge, output, versions, runtimeAssemblies, targetRuntime);
    }
}
