/*
 * Installs a hash-checked, per-user copy of a desktop app from resources embedded in the running
 * assembly, then adds a Start menu shortcut and an uninstall entry under the current user's
 * registry hive. Main picks one of three modes from its arguments: a silent package check,
 * uninstall, or interactive install. Install runs VerifyPackage first and reuses a release folder
 * only if VerifyInstalled accepts it. Otherwise it writes every Payload file into a staging
 * folder, moves that folder into place, and then calls Register. Uninstall removes the shortcut
 * and registry key and hands deletion of the root folder to a delayed PowerShell process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

internal static partial class Setup
{
    private const string AppName = "Eltario Editor";
    private const string AppSlug = "vscode";
    private const string StartUrl = "https://eltario.example/downloads/vscode?run=1&client=windows";
    /// <summary>
    /// Release names the versioned folder under Root; installing the same release again reuses that
    /// folder when its contents still verify.
    /// </summary>
    private const string Release = "1.0.0-4e1a463c66d4";
    private const string AppExecutable = "Eltario.App.exe";
    private const string RegistryPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Eltario-vscode";
    /// <summary>
    /// Each entry pairs a manifest resource name, also used as the installed file name, with its
    /// expected lowercase hex SHA-256 digest; VerifyPackage, VerifyInstalled and Install all walk
    /// this same list.
    /// </summary>
    private static readonly string[][] Payload = new string[][] { new string[] { AppExecutable, AppHash }, new string[] { "Microsoft.Web.WebView2.Core.dll", "88a3b62f45225a811cdb85df6dfd95c2bff9a0e43e3b04f813b125eaca56cc9f" }, new string[] { "Microsoft.Web.WebView2.WinForms.dll", "29fc954c3fde1749817d158f3dd5ebe9efd3b3ce9708d86092fb1e9f023a1cb0" }, new string[] { "WebView2Loader.dll", "462b36fd1be6ca9f7563466a89e57c41ef4a4def3e0a84fa885d203aea4a3aaf" }, new string[] { "LICENSE.txt", "0af8f1b807512aae39c2ac1aa4d0cae65cabecb6fd554b8439a5162a0d6eca55" }, new string[] { "NOTICE.txt", "106423785c5b7eba0a8e61d1837f2132e9c828e20ad530f565d981c1df60dd90" } };

    private static string Root
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Eltario", "DesktopApps", AppSlug); }
    }

    private static string Shortcut
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Eltario Editor.lnk"); }
    }

    private static string Hash(Stream stream)
    {
        // Produces lowercase hex with no separators to match the Payload digest format, e.g. bytes
        // 0A FF become "0aff"; it reads the stream from its current position to the end.
        using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    }

    private static Stream Resource(string name)
    {
        Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        // Turns a missing resource into an IOException, so Main shows a message instead of failing
        // later on null.
        if (stream == null) { throw new IOException("The setup file is incomplete."); }
        return stream;
    }

    private static void VerifyPackage()
    {
        Uri uri = new Uri(StartUrl);
        // The start address must match component by component; any change to scheme, host, port,
        // credentials, path or query stops setup before any resource is read.
        if (uri.Scheme != "https" || uri.Host != "eltario.example" || !uri.IsDefaultPort || uri.UserInfo.Length != 0 || uri.AbsolutePath != "/downloads/vscode" || uri.Query != "?run=1&client=windows") { throw new IOException("The app destination is invalid."); }
        foreach (string[] file in Payload)
        {
            using (Stream stream = Resource(file[0])) { if (Hash(stream) != file[1]) { throw new IOException("Setup file verification failed."); } }
        }
    }

    private static bool VerifyInstalled(string directory)
    {
        // The marker must equal exactly the text Install writes, including the trailing newline.
        if (!File.Exists(Path.Combine(directory, "app.info")) || File.ReadAllText(Path.Combine(directory, "app.info")) != AppName + "\n" + StartUrl + "\n") { return false; }
        foreach (string[] file in Payload)
        {
            string path = Path.Combine(directory, file[0]);
            if (!File.Exists(path)) { return false; }
            // Any missing or changed file makes the folder count as not installed, which sends
            // Install down the fresh-copy path.
            using (Stream stream = File.OpenRead(path)) { if (Hash(stream) != file[1]) { return false; } }
        }
        return true;
    }

    private static void Register(string directory)
    {
        string executable = Path.Combine(directory, AppExecutable);
        // Creates the .lnk through the WScript.Shell COM object by late binding, running on the
        // STA thread that Main declares.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic shortcut = shell.CreateShortcut(Shortcut);
        shortcut.TargetPath = executable;
        shortcut.WorkingDirectory = directory;
        shortcut.Description = AppName;
        shortcut.Save();
        // CreateSubKey opens the key if it already exists, so reinstalling overwrites the values
        // in place.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
        {
            key.SetValue("DisplayName", AppName);
            key.SetValue("DisplayVersion", "1.0.0");
            key.SetValue("Publisher", "Eltario");
            key.SetValue("InstallLocation", Root);
            key.SetValue("DisplayIcon", executable);
            // Points at the copy of this setup executable placed in the release folder; Main
            // routes the --uninstall argument to Uninstall.
            key.SetValue("UninstallString", "\"" + Path.Combine(directory, "Uninstall.exe") + "\" --uninstall");
            key.SetValue("NoModify", 1);
            key.SetValue("NoRepair", 1);
        }
    }

    private static string Install()
    {
        VerifyPackage();
        Directory.CreateDirectory(Root);
        string directory = Path.Combine(Root, Release);
        if (!VerifyInstalled(directory))
        {
            // A folder that exists but fails verification is left untouched, and the new copy goes
            // to a uniquely suffixed sibling instead.
            if (Directory.Exists(directory)) { directory = Path.Combine(Root, Release + "-" + Guid.NewGuid().ToString("N")); }
            string staging = Path.Combine(Root, "setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                foreach (string[] file in Payload)
                {
                    using (Stream input = Resource(file[0])) { using (FileStream output = File.Create(Path.Combine(staging, file[0]))) { input.CopyTo(output); } }
                }
                File.WriteAllText(Path.Combine(staging, "app.info"), AppName + "\n" + StartUrl + "\n");
                File.Copy(Application.ExecutablePath, Path.Combine(staging, "Uninstall.exe"));
                // The release folder appears only after all files are written; after a successful
                // move the finally block finds no staging folder to delete.
                Directory.Move(staging, directory);
            }
            finally { if (Directory.Exists(staging)) { Directory.Delete(staging, true); } }
        }
        // Runs even when an existing folder was reused, refreshing the shortcut and registry
        // values.
        Register(directory);
        return Path.Combine(directory, AppExecutable);
    }

    private static void Uninstall()
    {
        if (MessageBox.Show("Remove Eltario Editor from this Windows account?", AppName, MessageBoxButtons.YesNo) != DialogResult.Yes) { return; }
        File.Delete(Shortcut);
        Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
        // Single quotes are doubled for PowerShell literal strings; the sleep gives this process
        // time to exit, so Uninstall.exe inside Root is no longer running when it is deleted.
        string command = "Start-Sleep -Seconds 2; Remove-Item -LiteralPath '" + Root.Replace("'", "''") + "' -Recurse -Force";
        // EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces.
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command)));
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.WindowStyle = ProcessWindowStyle.Hidden;
        Process.Start(info);
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Package check mode returns exit code 0 or 1 without showing any window.
        if (Array.IndexOf(args, "--verify-package") >= 0) { try { VerifyPackage(); return 0; } catch { return 1; } }
        Application.EnableVisualStyles();
        try
        {
            // Uninstall is checked before the install prompt; an exception from either path is
            // shown by the catch below, and Main then returns 1.
            if (Array.IndexOf(args, "--uninstall") >= 0) { Uninstall(); return 0; }
            if (MessageBox.Show("Install Eltario Editor for this Windows account?", "Eltario Editor Setup", MessageBoxButtons.OKCancel) != DialogResult.OK) { return 0; }
            string executable = Install();
            if (MessageBox.Show("Eltario Editor is installed. Open it now?", "Eltario Editor Setup", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                ProcessStartInfo start = new ProcessStartInfo(executable);
                start.UseShellExecute = true;
                Process.Start(start);
            }
            return 0;
        }
        catch (Exception error) { MessageBox.Show(error.Message, "Eltario Editor Setup", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
    }
}
