using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ElriFen.Tests {
/// <summary>Runs the built ElriFen.exe under Mono as a user would.</summary>
public class ProgramTests {
    /// <summary>
    /// Quotes the assembly path so a folder with spaces stays one argument; the arguments are
    /// appended as given. After 60 seconds the process is killed, so a hang fails the test instead
    /// of blocking the run.
    /// </summary>
    internal static int Run(string arguments) {
        var start = new ProcessStartInfo("mono", "\"" + typeof(SetupForm).Assembly.Location + "\" " + arguments) { UseShellExecute = false };
        using (var process = Process.Start(start)) {
            // A process that opened its window would not end by itself.
            if (!process.WaitForExit(60000)) { process.Kill(); Assert.Fail("ElriFen " + arguments + " did not exit."); }
            return process.ExitCode;
        }
    }
    [Fact]
    public void UnknownArgumentsExitWithTwoBeforeAnyWindow() {
        Assert.Equal(2, Run("--bogus"));
        Assert.Equal(2, Run("--uninstall 2024"));
    }
    [Fact]
    public void SelfTestPassesInANewFolderAndRefusesAnExistingOne() {
        var root = Path.Combine(Path.GetTempPath(), "elrifen-self-test-" + Guid.NewGuid().ToString("N"));
        Assert.Equal(0, Run("--self-test \"" + root + "\""));
        Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(root, "self-test-result.txt")));
        // The folder exists after the first run, so the second run must exit 1.
        Assert.Equal(1, Run("--self-test \"" + root + "\""));
    }
}
}
