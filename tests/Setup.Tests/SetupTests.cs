/*
 * Runs the built Setup.exe under Mono with a fresh HOME per test, drives its dialogs through
 * xdotool by window title and key press, then checks what it left under HOME/.local/share. Run is
 * the shared driver: it waits for each titled dialog, presses its key until that window is gone,
 * then waits for exit, all within one Bound budget. Install is the two-answer wrapper the later
 * tests call first, and the checks compare installed files with Setup.exe's embedded resources and
 * the expected app.info text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

// Runs the built Setup.exe under Mono as a user would; the install and uninstall tests need an X display (xvfb-run) and xdotool.
public class SetupTests
{
    /// <summary>
    /// Release folder relative to the data directory.
    /// </summary>
    private const string Installed = "Eltario/DesktopApps/vscode/1.0.0-4e1a463c66d4";
    /// <summary>
    /// The two newline-terminated lines the app reads: the window title, then the start address.
    /// </summary>
    private const string Info = "Eltario Editor\nhttps://eltario.example/downloads/vscode?run=1&client=windows\n";
    private static readonly string Setup = Path.Combine(AppContext.BaseDirectory, "Setup.exe");
    /// <summary>
    /// Each name must be a manifest resource of Setup.exe and a byte-identical file in the release
    /// folder.
    /// </summary>
    private static readonly string[] Payload = { "Eltario.App.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "LICENSE.txt", "NOTICE.txt" };
    /// <summary>
    /// One budget per Run, shared by the dialog waits, the key presses and the wait for exit.
    /// </summary>
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(60);

    private static string Xdotool(params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using Process xdotool = Process.Start(info);
        // Reading stdout to the end before WaitForExit keeps a full pipe from blocking xdotool.
        string output = xdotool.StandardOutput.ReadToEnd();
        xdotool.WaitForExit();
        return output;
    }

    /// <summary>
    /// The ^ and $ anchors make the title match whole, so "Eltario Editor" does not find "Eltario
    /// Editor Setup"; with no match the split gives an empty array.
    /// </summary>
    private static string[] Windows(string title) { return Xdotool("search", "--onlyvisible", "--name", "^" + title + "$").Split('\n', StringSplitOptions.RemoveEmptyEntries); }

    // Starts exe under Mono with HOME at home, answers each dialog in turn (a title, then the key that answers it), and returns the exit code.
    private static int Run(string exe, string home, string args, params string[] answers)
    {
        // Dropping the empty args string keeps mono from passing an empty argument to the program.
        ProcessStartInfo info = new ProcessStartInfo("mono", new[] { exe, args }.Where(arg => arg != ""));
        info.Environment["HOME"] = home;
        // With XDG_DATA_HOME unset, the XDG default HOME/.local/share applies, which is where Data
        // looks.
        info.Environment.Remove("XDG_DATA_HOME");
        using Process setup = Process.Start(info);
        Stopwatch clock = Stopwatch.StartNew();
        try
        {
            for (int i = 0; i < answers.Length; i += 2)
            {
                string window;
                // Polls every 200 ms; fails if the budget runs out or the process exits before the
                // dialog appears.
                while ((window = Windows(answers[i]).FirstOrDefault()) == null) { Assert.True(clock.Elapsed < Bound && !setup.HasExited, "no dialog " + answers[i]); System.Threading.Thread.Sleep(200); }
                // Tracks the window id rather than the title, so a lost key is retried, and a new
                // dialog with the same title, as in Install, is left for the next pair.
                while (Windows(answers[i]).Contains(window)) { Assert.True(clock.Elapsed < Bound, "dialog not answered: " + answers[i]); Xdotool("key", "--window", window, answers[i + 1]); System.Threading.Thread.Sleep(500); }
            }
            // 60 seconds becomes 60000 ms.
            Assert.True(setup.WaitForExit((int)Bound.TotalMilliseconds), "Setup did not exit");
            return setup.ExitCode;
        }
        finally { if (!setup.HasExited) { setup.Kill(); } }
    }

    // Answers the install question with OK, then dismisses the box where Mono stops at the shortcut.
    private static void Install(string home) { Run(Setup, home, "", "Eltario Editor Setup", "Return", "Eltario Editor Setup", "Return"); }

    /// <summary>
    /// Each call gives a new empty directory, so no two runs share installed state.
    /// </summary>
    private static string Home() { return Directory.CreateTempSubdirectory("setup-test").FullName; }

    private static string Data(string home, string path) { return Path.Combine(home, ".local/share", path); }

    [Fact]
    public void VerifyPackageAcceptsTheBuiltPackageAndRefusesAChangedPayloadByte()
    {
        Assert.Equal(0, Run(Setup, Home(), "--verify-package"));
        byte[] bytes = File.ReadAllBytes(Setup);
        // Latin-1 maps each byte to one char, so the string index is the byte offset; this flips
        // the low bit of the notice's first byte.
        bytes[Encoding.Latin1.GetString(bytes).IndexOf("Copyright (C) Microsoft Corporation. All rights reserved.", StringComparison.Ordinal)] ^= 1;
        string changed = Path.Combine(Home(), "Setup.exe");
        File.WriteAllBytes(changed, bytes);
        Assert.Equal(1, Run(changed, Home(), "--verify-package"));
    }

    [Fact]
    public void InstallPutsThePayloadAppInfoAndUninstallIntoTheReleaseFolder()
    {
        string home = Home();
        Install(home);
        string directory = Data(home, Installed);
        Assembly setup = Assembly.LoadFile(Setup);
        foreach (string file in Payload)
        {
            using MemoryStream resource = new MemoryStream();
            setup.GetManifestResourceStream(file).CopyTo(resource);
            Assert.Equal(resource.ToArray(), File.ReadAllBytes(Path.Combine(directory, file)));
        }
        Assert.Equal(Info, File.ReadAllText(Path.Combine(directory, "app.info")));
        // The uninstaller is a byte copy of Setup.exe itself.
        Assert.Equal(File.ReadAllBytes(Setup), File.ReadAllBytes(Path.Combine(directory, "Uninstall.exe")));
    }

    [Fact]
    public void InstallAnsweredCancelInstallsNothing()
    {
        string home = Home();
        Assert.Equal(0, Run(Setup, home, "", "Eltario Editor Setup", "Escape"));
        Assert.False(Directory.Exists(Data(home, "Eltario")));
    }

    [Fact]
    public void InstallDoesNotReuseADamagedInstallAndLeavesItAsItWas()
    {
        string home = Home();
        Install(home);
        string damaged = Path.Combine(Data(home, Installed), "app.info");
        // A different address makes the existing install no longer match what Setup would write.
        File.WriteAllText(damaged, "Eltario Editor\nhttps://elsewhere.example/\n");
        Install(home);
        Assert.Equal("Eltario Editor\nhttps://elsewhere.example/\n", File.ReadAllText(damaged));
        // Exactly one suffixed sibling folder must exist after the second install.
        string fresh = Assert.Single(Directory.GetDirectories(Data(home, "Eltario/DesktopApps/vscode"), "1.0.0-4e1a463c66d4-*"));
        Assert.Matches("^1\\.0\\.0-4e1a463c66d4-[0-9a-f]{32}$", Path.GetFileName(fresh));
        Assert.Equal(Info, File.ReadAllText(Path.Combine(fresh, "app.info")));
    }

    [Fact]
    public void UninstallAnsweredNoLeavesTheInstallUntouched()
    {
        string home = Home();
        Install(home);
        string directory = Data(home, Installed);
        string[] before = Directory.GetFiles(directory);
        // The uninstall dialog is titled without " Setup", and "n" answers No.
        Assert.Equal(0, Run(Path.Combine(directory, "Uninstall.exe"), home, "--uninstall", "Eltario Editor", "n"));
        Assert.Equal(before, Directory.GetFiles(directory));
        Assert.Equal(Info, File.ReadAllText(Path.Combine(directory, "app.info")));
    }
}
