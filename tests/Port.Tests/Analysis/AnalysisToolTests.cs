/*
 * Runs the analysis commands in-process against the fixture assembly with stderr captured. The
 * tests check that the ABI self-test accepts only the fixture, and that inspect and ABI check stop
 * with exit code 1 when the DLL's SHA-256 is not pinned in supported-versions.json.
 */
using System.Runtime.CompilerServices;
using Port.Analysis;

namespace Port.Tests.Analysis;

public class AnalysisToolTests
{
    private static readonly string Fixture = typeof(Abi.Fixtures.Derived).Assembly.Location;

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, so the versions file is
    /// found three folders up from the test source rather than from the build output.
    /// </summary>
    private static string Versions([CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "../../../config/supported-versions.json"));

    /// <summary>
    /// Swaps Console.Error for a StringWriter and restores it in finally, even if the command
    /// throws, then returns the exit code with everything written to stderr.
    /// </summary>
    private static (int Code, string Error) Run(Func<string[], int> command, params string[] args)
    {
        var original = Console.Error; var error = new StringWriter();
        Console.SetError(error);
        try { return (command(args), error.ToString()); }
        finally { Console.SetError(original); }
    }

    [Fact]
    public void SelfTestPassesOnFixtureAndFailsWithoutIt()
    {
        Assert.Equal(0, GameAnalysis.AbiCommand(["--self-test", Fixture]));
        // The analysis assembly itself lacks the fixture's members, so the self-test must fail on
        // it.
        var (code, error) = Run(GameAnalysis.AbiCommand, "--self-test", typeof(GameAnalysis).Assembly.Location);
        Assert.Equal(1, code);
        Assert.Contains("ABI fixture check failed", error);
    }

    [Fact]
    public void InspectJsonStopsAtDllPin()
    {
        var (code, error) = Run(GameAnalysis.InspectCommand, "--dll", Fixture, "--versions", Versions());
        Assert.Equal(1, code);
        Assert.Contains("Unsupported DLL: SHA-256", error);
    }

    [Fact]
    public void AbiCheckStopsAtDllPin()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var inventory = Path.Combine(dir, "inventory.json"); var report = Path.Combine(dir, "report.json");
        // A minimal inventory with empty reference lists is enough, because the run is expected to
        // stop at the DLL pin.
        File.WriteAllText(inventory, """{ "schemaVersion": 1, "supportedVersion": "phone-1", "assemblyRefs": [], "typeRefs": [], "memberRefs": [] }""");
        var (code, error) = Run(GameAnalysis.AbiCommand, "--inventory", inventory, "--dll", Fixture, "--fna", Fixture, "--output", report, "--versions", Versions());
        Assert.Equal(1, code);
        Assert.Contains("Unsupported original DLL SHA-256", error);
        // The pin check has to come before any report is written, so a refused run leaves no
        // report file.
        Assert.False(File.Exists(report));
    }
}
