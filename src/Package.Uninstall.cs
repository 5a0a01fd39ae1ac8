/*
 * Removes a per-user install folder, its Start menu and desktop shortcuts and its uninstall
 * registry key, but only after checking that the folder is the expected package and that nothing
 * in it is running or locked. Run with no arguments from inside the install folder, Main checks
 * that folder and asks the user to confirm. It then copies its own executable to the temp folder,
 * starts the copy with "--remove" and the Base64-encoded folder path, and exits. The copy checks
 * the path against DefaultTarget and calls Remove, which repeats CheckPackage and CheckClosed
 * before deleting anything. MigrateLegacyShortcuts rebuilds old shortcuts through MakeShortcut.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Package {
    public const string Product = "SellPlan";
    public const string Marker = "SellPlan.package.v1";
    public const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SellPlan";
    public static string DefaultTarget {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Product); }
    }
    public static string Shortcut {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "売上ノート.lnk"); }
    }
    /// <summary>
    /// Trimming the trailing separator makes GetFileName return the last folder name, so
    /// "C:\x\SellPlan\" passes and "C:\x\Other" throws. If the folder exists and is itself a
    /// reparse point such as a junction, it is rejected; a folder that does not exist passes both
    /// tests.
    /// </summary>
    public static void CheckTarget(string target) {
        string full = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        if (!string.Equals(Path.GetFileName(full), Product, StringComparison.OrdinalIgnoreCase)) throw new IOException("インストール先フォルダー名が不正です。");
        if (Directory.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new IOException("リンク先へのインストール・削除はできません。");
    }
    public static void CheckPackage(string target) {
        CheckTarget(target);
        // package.id must hold exactly Marker and nothing else, so a trailing newline makes the
        // folder fail.
        if (!File.Exists(Path.Combine(target, "package.id")) || File.ReadAllText(Path.Combine(target, "package.id")) != Marker) throw new IOException("このフォルダーは売上ノートのインストール先ではありません。");
        CheckLinks(target);
    }
    /// <summary>
    /// Each entry is checked before any descent, so the recursion never walks into a linked
    /// directory.
    /// </summary>
    static void CheckLinks(string directory) {
        foreach (string item in Directory.GetFileSystemEntries(directory)) {
            FileAttributes attributes = File.GetAttributes(item);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("リンクを含むフォルダーは削除できません。");
            if ((attributes & FileAttributes.Directory) != 0) CheckLinks(item);
        }
    }
    public static void CheckClosed(string target) {
        // Adding the backslash stops a sibling folder such as "SellPlan2" from matching the prefix
        // test.
        string full = Path.GetFullPath(target).TrimEnd('\\') + "\\";
        string[] names = { "SellPlan", "pythonw", "python" };
        foreach (string name in names) {
            foreach (Process process in Process.GetProcessesByName(name)) {
                string path = null;
                // If reading MainModule fails, path stays null and that process is skipped rather
                // than treated as running.
                try { path = process.MainModule.FileName; } catch { }
                finally { process.Dispose(); }
                if (path != null && path.StartsWith(full, StringComparison.OrdinalIgnoreCase)) throw new IOException("売上ノートが起動中です。ブラウザーだけでなく、小さな「売上ノート — Windows版」ウィンドウを閉じてから、もう一度実行してください。閉じられない場合はPCを再起動してから実行してください。");
            }
        }
        // Opening each file for exclusive read/write throws IOException while any other handle is
        // open. The running executable's own file is skipped, because in no-argument mode it runs
        // from inside this folder and is always locked.
        foreach (string file in Directory.GetFiles(target, "*", SearchOption.AllDirectories)) {
            if (!string.Equals(Path.GetFullPath(file), System.Reflection.Assembly.GetExecutingAssembly().Location, StringComparison.OrdinalIgnoreCase)) {
                try { using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
                catch (IOException) { throw new IOException("アプリのファイルが使用中です。売上ノートを終了するかPCを再起動してから、もう一度実行してください。"); }
            }
        }
    }
    /// <summary>
    /// Accepts the folder if the marker matches. Otherwise it is accepted only if SellPlan.exe
    /// exists and its SHA-256 matches the fixed digest. BitConverter gives uppercase hex, so
    /// removing the dashes lets the string compare directly with the constant. Any other case
    /// throws.
    /// </summary>
    public static void CheckRepairTarget(string target) {
        CheckTarget(target);
        CheckLinks(target);
        string marker = Path.Combine(target, "package.id");
        if (File.Exists(marker) && File.ReadAllText(marker) == Marker) return;
        string application = Path.Combine(target, "SellPlan.exe");
        if (File.Exists(application)) {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            using (FileStream stream = File.OpenRead(application)) {
                string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                if (hash == "7DC8841C56AB8362E45532FBF83BEC1A5E7C83F3ADAAB644B3D5D8C697777DCE") return;
            }
        }
        throw new IOException("インストール先に別のファイルがあります。安全のため自動修復を中止しました。");
    }
    public static void Remove(string target, bool integration) {
        target = Path.GetFullPath(target);
        CheckPackage(target);
        CheckClosed(target);
        // A recursive delete may remove package.id and then fail on a later file. Writing the
        // marker back makes a retry pass CheckPackage again, and the exception is still rethrown.
        try { Directory.Delete(target, true); }
        catch {
            if (Directory.Exists(target)) File.WriteAllText(Path.Combine(target, "package.id"), Marker);
            throw;
        }
        if (integration) {
            if (File.Exists(Shortcut)) File.Delete(Shortcut);
            string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "売上ノート.lnk");
            if (File.Exists(desktop)) File.Delete(desktop);
            // Passing false makes a missing key no error.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
        }
    }
    /// <summary>
    /// Uses late-bound WScript.Shell COM to write a shortcut that starts SellPlan.exe in target
    /// with its first icon, then releases both COM objects.
    /// </summary>
    public static void MakeShortcut(string destination, string target) {
        Type type = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(type), link = type.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { destination });
        Type link_type = link.GetType();
        link_type.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Path.Combine(target, "SellPlan.exe") });
        link_type.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { target });
        link_type.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { "売上ノート — 出品状況と売上を記録" });
        link_type.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Path.Combine(target, "SellPlan.exe") + ",0" });
        link_type.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
    }
    public static void MigrateLegacyShortcuts(string target) {
        foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory }) {
            string legacy = Path.Combine(Environment.GetFolderPath(folder), "売る順ノート.lnk");
            if (File.Exists(legacy)) {
                Type type = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(type), link = type.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { legacy });
                string linked_target = (string)link.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, link, null);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
                // Only legacy shortcuts whose target is this install's SellPlan.exe are replaced;
                // those pointing elsewhere stay. The new shortcut is saved before the old one is
                // deleted.
                if (string.Equals(linked_target, Path.Combine(target, "SellPlan.exe"), StringComparison.OrdinalIgnoreCase)) {
                    string destination = Path.Combine(Environment.GetFolderPath(folder), "売上ノート.lnk");
                    MakeShortcut(destination, target);
                    File.Delete(legacy);
                }
            }
        }
    }
}
internal static class EntryPoint {
    /// <summary>
    /// Returns 0 on success or when the user declines, and 1 after any exception.
    /// </summary>
    [STAThread] public static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            // Test mode removes the folder only, leaving shortcuts and registry untouched, and
            // reports errors to stderr through the catch below.
            if (args.Length == 2 && args[0] == "--test-uninstall") { Package.Remove(args[1], false); return 0; }
            if (args.Length == 2 && args[0] == "--remove") {
                // Base64 of UTF-8 carries paths with spaces or non-ASCII characters as one
                // argument. Only DefaultTarget is accepted.
                string target = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(args[1]));
                if (!string.Equals(Path.GetFullPath(target).TrimEnd('\\'), Package.DefaultTarget, StringComparison.OrdinalIgnoreCase)) throw new IOException("アンインストール先が不正です。");
                // The launching process exits right after Process.Start. Waiting gives it time to
                // release its executable so CheckClosed does not find that file locked.
                System.Threading.Thread.Sleep(1200);
                Package.Remove(target, true);
                MessageBox.Show("アンインストールしました。\n持ち物データはユーザーフォルダーに保持されています。", "売上ノート");
                return 0;
            }
            string folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            Package.CheckPackage(folder);
            Package.CheckClosed(folder);
            if (MessageBox.Show("売上ノートを削除しますか？\n先にアプリを終了してください。持ち物データは保持されます。", "アンインストール", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
            // A unique temp copy runs outside the folder, so the folder can be deleted while the
            // copy runs.
            string copy = Path.Combine(Path.GetTempPath(), "SellPlan-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(System.Reflection.Assembly.GetExecutingAssembly().Location, copy);
            ProcessStartInfo info = new ProcessStartInfo(copy, "--remove " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(folder)));
            info.UseShellExecute = false; info.WindowStyle = ProcessWindowStyle.Hidden; info.CreateNoWindow = true;
            Process.Start(info);
            return 0;
        } catch (Exception exception) {
            // Any argument starting with "--test-" sends the full exception text to stderr instead
            // of showing a message box.
            if (args.Length > 0 && args[0].StartsWith("--test-")) { Console.Error.WriteLine(exception.ToString()); return 1; }
            MessageBox.Show(exception.Message, "売上ノート", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
