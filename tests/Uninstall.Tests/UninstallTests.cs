using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// One class, so the dialog tests never share the X display with each other.
public class UninstallTests : IDisposable {
    readonly string root = Path.Combine(Path.GetTempPath(), "uninstall-tests-" + Guid.NewGuid().ToString("N"));
    static string Exe { get { return typeof(Package).Assembly.Location; } }

    public void Dispose() {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    string Folder(string relative, string marker) {
        string folder = Path.Combine(root, relative);
        Directory.CreateDirectory(folder);
        if (marker != null) File.WriteAllText(Path.Combine(folder, "package.id"), marker);
        return folder;
    }

    static Process Start(string file, string arguments, bool redirect = false, string home = null) {
        ProcessStartInfo info = new ProcessStartInfo(file, arguments);
        info.UseShellExecute = false;
        info.RedirectStandardOutput = info.RedirectStandardError = redirect;
        // Mono writes the console in the locale's encoding; the messages are Japanese.
        info.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
        if (redirect) info.StandardErrorEncoding = System.Text.Encoding.UTF8;
        if (home != null) {
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["TMPDIR"] = Path.Combine(home, "tmp");
            info.EnvironmentVariables.Remove("XDG_DATA_HOME");
        }
        return Process.Start(info);
    }

    static void Finish(Process process) {
        Assert.True(process.WaitForExit(60000), "timed out");
    }

    static string TestUninstall(string folder, int expected) {
        using (Process process = Start("mono", "\"" + Exe + "\" --test-uninstall \"" + folder + "\"", true)) {
            string error = process.StandardError.ReadToEnd();
            Finish(process);
            Assert.Equal(expected, process.ExitCode);
            return error;
        }
    }

    static void Press(string button) {
        string window;
        using (Process search = Start("timeout", "60 xdotool search --sync --onlyvisible --name \"^" + button + "$\"", true)) {
            window = search.StandardOutput.ReadLine();
            Finish(search);
        }
        Assert.True(window != null, "no " + button + " button");
        using (Process click = Start("xdotool", "mousemove --window " + window + " 5 5 click 1")) Finish(click);
    }

    static bool Gone(string path, int seconds) {
        for (int i = 0; i < seconds * 10 && (File.Exists(path) || Directory.Exists(path)); i++) Thread.Sleep(100);
        return !File.Exists(path) && !Directory.Exists(path);
    }

    [Fact]
    public void TestUninstallDeletesTheFolder() {
        string folder = Folder("SellPlan", Package.Marker);
        File.WriteAllText(Path.Combine(Folder("SellPlan/data/logs", null), "a.txt"), "x");
        TestUninstall(folder, 0);
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void TestUninstallRefusesFoldersThatAreNotAnInstall() {
        Assert.Contains("インストール先フォルダー名が不正です", TestUninstall(Folder("Other", Package.Marker), 1));
        Assert.Contains("インストール先ではありません", TestUninstall(Folder("a/SellPlan", null), 1));
        Assert.Contains("インストール先ではありません", TestUninstall(Folder("b/SellPlan", "other"), 1));
        foreach (string kept in new[] { "Other", "a/SellPlan", "b/SellPlan" }) Assert.True(Directory.Exists(Path.Combine(root, kept)));

        string linked = Folder("c/SellPlan", Package.Marker), outside = Folder("c/outside", null);
        File.WriteAllText(Path.Combine(outside, "keep.txt"), "keep");
        using (Process link = Start("ln", "-s \"" + outside + "\" \"" + Path.Combine(linked, "link") + "\"")) Finish(link);
        Assert.Contains("リンクを含むフォルダーは削除できません", TestUninstall(linked, 1));
        Assert.True(File.Exists(Path.Combine(linked, "package.id")) && File.Exists(Path.Combine(outside, "keep.txt")));

        string running = Folder("d/SellPlan", Package.Marker);
        File.Copy("/bin/sleep", Path.Combine(running, "python"));
        using (Process program = Start(Path.Combine(running, "python"), "60")) {
            try {
                Thread.Sleep(300);
                Assert.Contains("売上ノート", TestUninstall(running, 1));
                Assert.True(File.Exists(Path.Combine(running, "package.id")));
            } finally { program.Kill(); Finish(program); }
        }
    }

    [Fact]
    public void CheckRepairTargetNeedsTheMarkerOrTheKnownExecutable() {
        Package.CheckRepairTarget(Folder("a/SellPlan", Package.Marker));
        string other = Folder("b/SellPlan", null);
        File.WriteAllText(Path.Combine(other, "SellPlan.exe"), "another program");
        Assert.Throws<IOException>(() => Package.CheckRepairTarget(other));
    }

    // Lays out the default per-user install under a fresh HOME, starts its Uninstall.exe and answers
    // its question with the button.
    void RunInstalled(string button, out string folder, out string desktop, out string key) {
        string home = Folder("home", null);
        Folder("home/tmp", null);
        folder = Folder("home/.local/share/Programs/SellPlan", Package.Marker);
        File.Copy(Exe, Path.Combine(folder, "Uninstall.exe"));
        desktop = Path.Combine(Folder("home/Desktop", null), "売上ノート.lnk");
        File.WriteAllText(desktop, "");
        // Mono keeps the registry of HOME as folders, one for each key.
        key = Folder("home/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/sellplan", null);
        File.WriteAllText(Path.Combine(key, "values.xml"), "<values></values>");
        using (Process process = Start("mono", "\"" + Path.Combine(folder, "Uninstall.exe") + "\"", false, home)) {
            Press(button);
            Finish(process);
            Assert.Equal(0, process.ExitCode);
        }
    }

    [Fact]
    public void YesRemovesTheInstallThroughTheTempCopy() {
        string folder, desktop, key;
        RunInstalled("Yes", out folder, out desktop, out key);
        Assert.True(Gone(folder, 30), "folder kept");
        Assert.True(Gone(desktop, 5), "desktop shortcut kept");
        Assert.True(Gone(key, 5), "registry key kept");
        Press("OK");
    }

    [Fact]
    public void NoKeepsTheInstall() {
        string folder, desktop, key;
        RunInstalled("No", out folder, out desktop, out key);
        Assert.True(File.Exists(Path.Combine(folder, "package.id")) && File.Exists(desktop) && Directory.Exists(key));
    }
}
