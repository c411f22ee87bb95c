/*
 * Exercises the host's entry point, RunSession's argument rules and LinuxImportView's dialogs,
 * each against a script that takes zenity's place. The constructor writes that script and an empty
 * answer queue, then changes PATH and the XDG folders while remembering their earlier values.
 * Dispose puts those values back, drops trace listeners added during the test and deletes the
 * folder. Answer must queue one line per expected dialog before the code under test runs, and Run
 * captures both console streams for the assertions.
 */
using System.Diagnostics;
using Port.Prepare;

namespace Port.Tests.HostProgram;

// A scripted zenity on PATH answers from a queue ("exit|output" per call) and, like Debian's
// zenity 3.44, fails with 255 on --icon; data, state and logs go to a temporary folder.
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class HostProgramTests : IDisposable
{
    private readonly string temp = Directory.CreateTempSubdirectory("host-").FullName;
    private readonly Dictionary<string, string?> environment = new();
    /// <summary>
    /// The listener count is taken at construction, so Dispose removes only the listeners added
    /// after it.
    /// </summary>
    private readonly int listeners = Trace.Listeners.Count;

    public HostProgramTests()
    {
        string zenity = Path.Combine(temp, "zenity");
        // The script logs its arguments, then pops the first answer line and splits it at the
        // first '|'. For "0|Phone XAP|I MAED artwork" it prints "Phone XAP|I MAED artwork" and
        // exits 0.
        File.WriteAllText(zenity, $$"""
            #!/bin/sh
            echo "$*" >> '{{temp}}/zenity.log'
            case "$*" in *--icon=*) echo 'unknown option' >&2; exit 255;; esac
            answer=$(head -n 1 '{{temp}}/answers'); sed -i 1d '{{temp}}/answers'
            printf '%s\n' "${answer#*|}"
            exit "${answer%%|*}"
            """);
        // Owner read, write and execute are set; without execute the shell could not run the
        // script when found on PATH.
        File.SetUnixFileMode(zenity, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Combine(temp, "answers"), "");
        // Putting temp first makes this script win over any zenity installed elsewhere on PATH.
        Set("PATH", temp + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Set("XDG_DATA_HOME", Path.Combine(temp, "data"));
        Set("XDG_STATE_HOME", Path.Combine(temp, "state"));
    }

    public void Dispose()
    {
        // A saved null removes the variable again, so variables that did not exist before the test
        // are not left behind.
        foreach (var (name, value) in environment) Environment.SetEnvironmentVariable(name, value);
        // RunSession adds a console trace listener bound to the writer of its run.
        while (Trace.Listeners.Count > listeners) Trace.Listeners.RemoveAt(listeners);
        Directory.Delete(temp, true);
    }

    private void Set(string name, string value)
    {
        environment[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    private void Answer(params string[] answers) => File.AppendAllLines(Path.Combine(temp, "answers"), answers);

    private static (int Code, string Output) Run(Func<int> run)
    {
        // Stdout and stderr go to one writer, so output from either can be matched; the finally
        // restores both streams even when run throws.
        var (output, error) = (Console.Out, Console.Error);
        var captured = new StringWriter();
        Console.SetOut(captured); Console.SetError(captured);
        try { return (run(), captured.ToString()); }
        finally { Console.SetOut(output); Console.SetError(error); }
    }

    [Theory]
    [InlineData(new[] { "--bogus" }, 2, "Usage: Z0MB1ES --run")]
    [InlineData(new[] { "--run", "x", "--content", "y" }, 1, "{\"type\":\"run-failure\",\"stage\":\"run\"")]
    [InlineData(new[] { "--run-managed", "x", "--content", "y" }, 1, "{\"type\":\"run-failure\",\"stage\":\"run\"")]
    [InlineData(new string[0], 0, "RUN_LOG path=")]
    public void MainDispatchesToTheRunOrTheLauncher(string[] args, int code, string output)
    {
        // With no arguments the Linux launcher starts, and Quit at its flashing warning ends it.
        Answer("1|");
        // Calls the program's Main through reflection with the array as its single argument and
        // unboxes the int exit code.
        var result = Run(() => (int)typeof(RunSession).Assembly.EntryPoint!.Invoke(null, [args])!);
        Assert.Equal(code, result.Code);
        Assert.Contains(output, result.Output);
        // Only the no-argument launcher calls zenity, so only that case creates zenity.log.
        Assert.Equal(args.Length == 0, File.Exists(Path.Combine(temp, "zenity.log")));
    }

    [Theory]
    [InlineData("--run x", 2, "Usage: Z0MB1ES --run")]
    [InlineData("--run x --content y --frames 0", 2, "RUN_FAIL invalid command line")]
    [InlineData("--run x --content y --probe-mode sideways --save-dir s", 2, "RUN_FAIL invalid command line")]
    [InlineData("--run x --content y --probe-resize 599x360 --probe-mode normal --save-dir s", 2, "RUN_FAIL --probe-resize expects")]
    [InlineData("--run x --content y --probe-mode normal", 2, "RUN_FAIL diagnostic probes")]
    [InlineData("--run x --content y --probe-menus --probe-mode normal --save-dir s", 2, "RUN_FAIL diagnostic probes")]
    [InlineData("--run x --content y --probe-art-toggle --save-dir s", 2, "RUN_FAIL diagnostic probes")]
    [InlineData("--run x --content y --probe-mode viking --probe-art-toggle --probe-resize 800x600 --save-dir s", 1, "\"stage\":\"run\"")]
    public void RunArgumentRules(string args, int code, string output)
    {
        // Every case but the last is refused before running and exits 2. The last passes all
        // checks and fails later at stage "run" with exit 1.
        var result = Run(() => RunSession.Start(args.Split(' ')));
        Assert.Equal(code, result.Code);
        Assert.Contains(output, result.Output);
    }

    [Theory]
    [InlineData("0|", true, false)]
    [InlineData("1|Reduce Flashing & Continue", true, true)]
    [InlineData("1|", false, false)]
    public async Task FlashingWarningAnswers(string answer, bool continues, bool reduced)
    {
        string saves = Path.Combine(temp, "saves");
        Answer(answer);
        // Exit 0 continues plainly. Exit 1 with the extra button's label printed continues with
        // reduced flashing. Exit 1 with no label is Quit, which leaves the warning unacknowledged.
        Assert.Equal(continues, await LinuxImportView.ShowFlashingWarningAsync(saves));
        Assert.Equal(continues, FirstLaunchWarning.IsAcknowledged(saves));
        Assert.Equal(reduced, FirstLaunchWarning.InitialReduceFlashing(saves));
    }

    [Theory]
    [InlineData(false, false, "True False  False", "0|")]
    [InlineData(false, true, "True True i-maed-steam True", "0|", "0|", "0|Steam directory", "0|")]
    [InlineData(false, true, null, "1|")]
    [InlineData(true, true, "True True i-maed-360 False", "0|Phone XAP|I MAED artwork", "0|Xbox 360 LIVE package")]
    [InlineData(true, false, null, "0|I MAED artwork|Time Viking artwork")]
    [InlineData(true, true, null, "0|I MAED artwork", "1|")]
    public async Task ImportChoiceAnswers(bool installed, bool optionalArt, string? expected, params string[] answers)
    {
        // Each answer feeds one dialog in order, and a cancel (exit 1) at any dialog gives null.
        // The fifth case also expects null when its answer names art options the view was built
        // without.
        Answer(answers);
        using var view = new LinuxImportView(optionalArt);
        var choices = await view.ChooseAsync(installed, CancellationToken.None);
        // A null NormalKind formats as empty text, which gives the double space in "True False
        // False".
        Assert.Equal(expected, choices is null ? null : $"{choices.ReplacePhone} {choices.ReplaceNormal} {choices.NormalKind} {choices.ReplaceViking}");
    }

    [Fact]
    public async Task PickerReturnsThePathCancelAndFailure()
    {
        // Exit 0 returns the printed path, exit 1 is a cancel that yields null, and exit 5 throws
        // IOException.
        Answer("0|/games/own.xap", "1|", "5|");
        using var view = new LinuxImportView(false);
        Assert.Equal("/games/own.xap", await view.PickGamePackageAsync(CancellationToken.None));
        Assert.Null(await view.PickGamePackageAsync(CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() => view.PickGamePackageAsync(CancellationToken.None));
    }
}
