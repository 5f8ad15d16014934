using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// Runs the built Setup.exe under Mono as a user would; the install and uninstall tests need an X display (xvfb-run) and xdotool.
public class SetupTests
{
    private static readonly string Setup = Path.Combine(AppContext.BaseDirectory, "Setup.exe");
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(60);

    private static string Xdotool(params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using Process xdotool = Process.Start(info);
        string output = xdotool.StandardOutput.ReadToEnd();
        xdotool.WaitForExit();
        return output;
    }

    private static string[] Windows(string title) { return Xdotool("search", "--onlyvisible", "--name", "^" + title + "$").Split('\n', StringSplitOptions.RemoveEmptyEntries); }

    // Starts exe under Mono with HOME at home, answers each dialog in turn (a title, then the key that answers it), and returns the exit code.
    private static int Run(string exe, string home, string args, params string[] answers)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", new[] { exe, args }.Where(arg => arg != ""));
        info.Environment["HOME"] = home;
        info.Environment.Remove("XDG_DATA_HOME");
        using Process setup = Process.Start(info);
        Stopwatch clock = Stopwatch.StartNew();
        try
        {
            for (int i = 0; i < answers.Length; i += 2)
            {
                string window;
                while ((window = Windows(answers[i]).FirstOrDefault()) == null) { Assert.True(clock.Elapsed < Bound && !setup.HasExited, "no dialog " + answers[i]); System.Threading.Thread.Sleep(200); }
                while (Windows(answers[i]).Contains(window)) { Assert.True(clock.Elapsed < Bound, "dialog not answered: " + answers[i]); Xdotool("key", "--window", window, answers[i + 1]); System.Threading.Thread.Sleep(500); }
            }
            Assert.True(setup.WaitForExit((int)Bound.TotalMilliseconds), "Setup did not exit");
            return setup.ExitCode;
        }
        finally { if (!setup.HasExited) { setup.Kill(); } }
    }

    private static string Home() { return Directory.CreateTempSubdirectory("setup-test").FullName; }

    [Fact]
    public void VerifyPackageAcceptsTheBuiltPackageAndRefusesAChangedPayloadByte()
    {
        Assert.Equal(0, Run(Setup, Home(), "--verify-package"));
        byte[] bytes = File.ReadAllBytes(Setup);
        bytes[Encoding.Latin1.GetString(bytes).IndexOf("Copyright (C) Microsoft Corporation. All rights reserved.", StringComparison.Ordinal)] ^= 1;
        string changed = Path.Combine(Home(), "Setup.exe");
        File.WriteAllBytes(changed, bytes);
        Assert.Equal(1, Run(changed, Home(), "--verify-package"));
    }
}
