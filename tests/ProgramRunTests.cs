/*
 * Starts the built CloseEnduranceGamingProcess.dll through dotnet inside a fresh temporary
 * directory and checks its log file, the ETW lines it writes to standard error, its delay and its
 * killing of processes. Run fails the test unless each launch exits with code 0.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Xunit;

// Each test starts the built program as a user does; one class, so they never run at once.
public class ProgramRunTests
{
    const string Stamp = @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d : CloseEnduranceGamingProcess : ";
    /// <summary>
    /// Each test gets its own instance and so its own empty directory, which the checks for empty
    /// output depend on.
    /// </summary>
    readonly string Dir = Directory.CreateTempSubdirectory().FullName;

    string Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CloseEnduranceGamingProcess.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var run = Process.Start(start)!;
        // Standard error is read to its end before waiting, so a full pipe can't leave both
        // processes stuck.
        string err = run.StandardError.ReadToEnd();
        run.WaitForExit();
        Assert.Equal(0, run.ExitCode);
        return err;
    }

    /// <summary>
    /// CallerFilePath is filled in at compile time, so stub paths resolve from the test source
    /// folder, not the build output.
    /// </summary>
    static string Stub(string name, [CallerFilePath] string here = "") =>
        Path.Combine(Path.GetDirectoryName(here)!, "..", "stubs", name);

    [Fact]
    public void LogfileGetsTimestampedLinesAndLaterRunsAppend()
    {
        string log = Path.Combine(Dir, "run.log");
        Run("-logfile", log);
        Run("-logfile", log);
        var lines = File.ReadAllLines(log);
        Assert.Equal(4, lines.Length);
        // Each run writes ENTER then EXIT, so four lines alternating ENTER, EXIT, ENTER, EXIT show
        // that the second run appended.
        for (int i = 0; i < 4; i++)
            Assert.Matches(Stamp + (i % 2 == 0 ? "ENTER$" : "EXIT$"), lines[i]);
    }

    [Fact]
    public void WithoutLogfileEveryMessageGoesOnlyToEtw()
    {
        string err = Run();
        Assert.Empty(Directory.GetFileSystemEntries(Dir));
        Assert.Matches("ETW 402955b8-0543-48f0-852d-c71c439bcf23 : CloseEnduranceGamingProcess : ENTER\nETW .* : CloseEnduranceGamingProcess : EXIT", err);
    }

    [Fact]
    public void DelayWaitsThatManySecondsFirst()
    {
        var clock = Stopwatch.StartNew();
        Run("-delay", "1");
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(1));
    }

    [Fact]
    public void FlagsWithoutUsableValueAreIgnored()
    {
        // An unknown flag, a non-numeric delay and a logfile flag with no path must all be
        // skipped, and no file may appear.
        Assert.Contains("EXIT", Run("-x", "-delay", "one", "-logfile"));
        Assert.Empty(Directory.GetFileSystemEntries(Dir));
    }

    [Fact]
    public void EveryNamedProcessIsKilled()
    {
        // Two processes share a name, so killing only the first match would fail.
        var stubs = new[] { "EnduranceGamingProcess", "EnduranceGamingProcess", "EnduranceGamingProcess-UR" }
            .Select(name => Process.Start(Stub(name))).ToArray();
        string log = Path.Combine(Dir, "run.log");
        Run("-logfile", log);
        var lines = File.ReadAllLines(log);
        Assert.EndsWith("ENTER", lines[0]);
        Assert.EndsWith("EXIT", lines[^1]);
        foreach (var stub in stubs)
        {
            Assert.True(stub.WaitForExit(5000));
            // The range leaves out the ENTER and EXIT lines.
            Assert.Contains(lines[1..^1], line => line.EndsWith("attempting to kill " + stub.Id));
        }
    }
}
