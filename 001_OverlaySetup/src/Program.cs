/*
 * Installs, checks and removes a self-contained app that is carried as an embedded zip resource,
 * either from a small WPF window or from exact command-line switches. The window runs Install on a
 * worker thread with integration on. Install checks the target folder and running copies,
 * validates the whole payload, extracts into a sibling temp folder with a per-file hash check,
 * writes a marker listing the files, then swaps the temp folder in while keeping a backup of any
 * old folder. Integration adds an Uninstall.exe copy of this program, two shortcuts and a per-user
 * uninstall registry key. Later, --uninstall relaunches a temp copy with --remove, which deletes
 * only the files listed in the marker.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace OverlaySetup;

[SuppressMessage("System.Text.Json.Reflection", "IL3050:RequiresDynamicCode", Justification = "Fixed offline setup package schema.")]
[SuppressMessage("System.Text.Json.Reflection", "IL2026:RequiresUnreferencedCode", Justification = "Fixed offline setup package schema.")]
public static class Program
{
    /// <summary>
    /// A per-user folder under LocalApplicationData\Programs; Remove refuses any path other than
    /// this one.
    /// </summary>
    private static string DefaultTarget => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Product);
    private const string Product = "THE-ISLE-FENDAFEN-Overlay-Native";
    private const string Exe = Product + ".exe";
    /// <summary>
    /// Holds JSON with "product" and "files"; Install reads it to recognise an earlier install, and
    /// Remove reads it to choose which files to delete.
    /// </summary>
    private const string Marker = "installed-files.json";
    private const string PayloadSha256 = "a444408e27ee116c8337b2177112d4b95ae6cd7c769c48d97cc3e5eb0f6c2c5a";
    /// <summary>
    /// A key under HKCU, so no elevation is needed; Install writes it when integrating and Remove
    /// deletes it.
    /// </summary>
    private static string RegistryPath => @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Product;

    /// <summary>
    /// WPF needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // When arguments were given, a failure goes to a temp text file instead of a dialog, and
        // every failure returns 1.
        try
        {
            // Each list pattern matches an exact argument count; any other shape, such as
            // "--extract" with two paths, falls through to the setup window.
            if (args is ["--shortcut", var shortcut, var target]) { CreateShortcut(Path.GetFullPath(shortcut), Path.GetFullPath(target)); return 0; }
            // Installs without integration: no Uninstall.exe, shortcuts or registry key.
            if (args is ["--extract", var directory]) { Install(directory, false); return 0; }
            if (args is ["--verify"]) { ValidatePayload(); return 0; }
            if (args is ["--remove", var remove]) { Remove(remove); return 0; }
            if (args is ["--uninstall"])
            {
                // The folder of the running Uninstall.exe, which is the install folder.
                var root = Path.GetDirectoryName(Environment.ProcessPath!)!;
                if (MessageBox.Show("Gỡ THE ISLE FENDAFEN Overlay Native? Cài đặt cá nhân được giữ lại.", "Gỡ cài đặt", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return 0;
                // A running executable cannot delete its own file, so a temp copy does the removal
                // while this process returns at once; Remove then retries deleting Uninstall.exe
                // until this process has exited.
                var temp = Path.Combine(Path.GetTempPath(), $"THE-ISLE-FENDAFEN-Uninstall-{Guid.NewGuid():N}.exe");
                File.Copy(Environment.ProcessPath!, temp);
                // ArgumentList quotes root even if it contains spaces.
                Process.Start(new ProcessStartInfo(temp) { UseShellExecute = false, ArgumentList = { "--remove", root } });
                return 0;
            }

            var app = new Application();
            var window = new Window { Title = "THE ISLE FENDAFEN — Cài đặt offline", Width = 640, Height = 490, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Background = new SolidColorBrush(Color.FromRgb(12, 20, 18)), Foreground = Brushes.White };
            var stack = new StackPanel { Margin = new Thickness(32) };
            stack.Children.Add(new TextBlock { Text = "THE ISLE FENDAFEN", FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Brushes.LightGreen, Margin = new Thickness(0, 0, 0, 12) });
            stack.Children.Add(new TextBlock { Text = "OVERLAY NATIVE 2.0.17 · WINDOWS x64", FontSize = 14, Margin = new Thickness(0, 0, 0, 20) });
            stack.Children.Add(new TextBlock { Text = "Bộ cài chứa sẵn ứng dụng, .NET runtime, bản đồ, migration, POI và assets. Không tải thêm file khi cài đặt.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) });
            // The box is read-only, and the click handler always installs to DefaultTarget.
            var path = new TextBox { Text = DefaultTarget, Padding = new Thickness(8), IsReadOnly = true };
            stack.Children.Add(path);
            var label = new TextBlock { Text = "Tạo shortcut trên Desktop và Start Menu.", Margin = new Thickness(0, 18, 0, 16), TextWrapping = TextWrapping.Wrap };
            stack.Children.Add(label);
            var progress = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100 };
            stack.Children.Add(progress);
            var button = new Button { Content = "CÀI ĐẶT", Padding = new Thickness(26, 12, 26, 12), Margin = new Thickness(0, 20, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            stack.Children.Add(button);
            // Both flags are shared by the closures below: running blocks closing, and installed
            // turns the button into a close button.
            var running = false;
            var installed = false;
            // Stops the window from closing while extraction is under way.
            window.Closing += (_, e) => { if (running) e.Cancel = true; };
            button.Click += async (_, _) =>
            {
                if (installed) { window.Close(); return; }
                running = true; button.IsEnabled = false; progress.IsIndeterminate = true; label.Text = "Đang giải nén và kiểm tra toàn bộ file…";
                // The await returns to the UI thread, so the label and button can be changed after
                // Install; on failure the button becomes a retry.
                try { await Task.Run(() => Install(DefaultTarget, true)); label.Text = "Cài đặt hoàn tất. Dùng shortcut THE ISLE FENDAFEN Overlay Native trên Desktop để mở app."; button.Content = "ĐÓNG"; installed = true; }
                catch (Exception ex) { label.Text = "Chưa cài đặt được: " + ex.Message; button.Content = "THỬ LẠI"; }
                finally { running = false; progress.IsIndeterminate = false; progress.Value = 100; button.IsEnabled = true; }
            };
            window.Content = stack;
            app.Run(window);
            return 0;
        }
        catch (Exception ex) { if (args.Length != 0) File.WriteAllText(Path.Combine(Path.GetTempPath(), "THE-ISLE-FENDAFEN-Setup-error.txt"), ex.Message); else MessageBox.Show(ex.Message, "THE ISLE FENDAFEN Setup"); return 1; }
    }

    /// <summary>
    /// A missing resource throws instead of returning null.
    /// </summary>
    private static Stream PayloadStream() => System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("OverlayPayload") ?? throw new InvalidDataException("Thiếu gói cài đặt.");
    /// <summary>
    /// Each call opens a fresh resource stream, which the archive disposes together with itself.
    /// </summary>
    private static ZipArchive Payload() => new(PayloadStream(), ZipArchiveMode.Read);
    /// <summary>
    /// Resolves relative under root and rejects rooted or escaping paths. The root gets a trailing
    /// separator first, so with root C:\A, "..\Abc\x" resolves to C:\Abc\x and fails the C:\A\
    /// prefix test.
    /// </summary>
    private static string SafePath(string root, string relative) { var output = Path.GetFullPath(Path.Combine(root, relative)); if (Path.IsPathRooted(relative) || !output.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Đường dẫn trong gói cài đặt không hợp lệ."); return output; }
    /// <summary>
    /// Maps each file entry to its uppercase hex SHA-256. Directory entries have an empty Name and
    /// are skipped. Keys use forward slashes and compare case-insensitively, so two entries that
    /// differ only in case or separator become one key, and the last one wins.
    /// </summary>
    private static Dictionary<string,string> Manifest(ZipArchive zip)
    {
        var result = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)))
        {
            using var stream = entry.Open();
            result[entry.FullName.Replace('\\', '/')] = Convert.ToHexString(SHA256.HashData(stream));
        }
        return result;
    }
    private static void ValidatePackageHash()
    {
        using var stream = PayloadStream();
        // The hash is taken over the whole embedded resource, not over single entries.
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(PayloadSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Gói cài đặt không đúng SHA-256 bản 2.0.17.");
    }
    private static void ValidatePayload()
    {
        ValidatePackageHash();
        using var zip = Payload(); var manifest = Manifest(zip);
        // SafePath is called only for its throw, with the temp folder standing in as a root. Each
        // entry is then found again and hashed a second time against the manifest value.
        foreach (var pair in manifest) { SafePath(Path.GetTempPath(), pair.Key); using var s = (zip.Entries.FirstOrDefault(e => e.FullName.Replace('\\', '/').Equals(pair.Key, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException("Thiếu file " + pair.Key)).Open(); if (!Convert.ToHexString(SHA256.HashData(s)).Equals(pair.Value, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("File không toàn vẹn: " + pair.Key); }
        // Required names are matched against the normalised manifest keys, so forward slashes and
        // any letter case match.
        foreach (var required in new[] { Exe, "coreclr.dll", "hostfxr.dll", "PresentationFramework.dll", "Assets/gateway-map.png", "Assets/map-layers/map-pois-v109.json" }) if (!manifest.ContainsKey(required)) throw new InvalidDataException("Gói cài đặt thiếu thành phần " + required);
    }

    /// <summary>
    /// path may be relative; integrate controls the uninstaller copy, shortcuts and registry key.
    /// </summary>
    public static void Install(string path, bool integrate)
    {
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // A trailing separator is trimmed except on a root ("C:\", "/"), which then compares equal
        // to its own root, so a drive root is refused.
        if (target == Path.GetPathRoot(target)) throw new IOException("Không thể cài vào thư mục gốc.");
        // An existing folder is accepted only if it holds the marker or the app executable, so an
        // empty existing folder is refused.
        if (Directory.Exists(target) && !File.Exists(Path.Combine(target, Marker)) && !File.Exists(Path.Combine(target, Exe))) throw new IOException("Thư mục đích đã tồn tại và không phải bản cài Overlay Native.");
        if (Directory.Exists(target) && File.Exists(Path.Combine(target, Marker)))
        {
            // A marker without a "product" property makes GetProperty throw, which stops the
            // install.
            using var old = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(target, Marker)));
            if (old.RootElement.GetProperty("product").GetString() != Product) throw new IOException("Thư mục đích thuộc ứng dụng khác.");
        }
        // Refuses only when a same-named process runs from inside target; an unreadable MainModule
        // is treated as a failure, not as a pass.
        foreach (var process in Process.GetProcessesByName(Product))
        {
            using (process)
            {
                try { if (process.MainModule?.FileName?.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) == true) throw new IOException("Hãy thoát Overlay Native trước khi cập nhật."); }
                catch (System.ComponentModel.Win32Exception) { throw new IOException("Không kiểm tra được ứng dụng đang chạy."); }
            }
        }
        // Runs before anything is written to disk.
        ValidatePayload();
        // The temp folder is a sibling of target, so the later Directory.Move is a rename on the
        // same volume. installed and backup drive the rollback in the catch.
        var temp = target + ".install-" + Guid.NewGuid().ToString("N"); Directory.CreateDirectory(temp); var installed = false; string? backup = null;
        // A failure before the swap deletes temp and moves any backup back. After installed is
        // set, a failure leaves the new folder and any backup in place; either way the error is
        // rethrown.
        try
        {
            using (var zip = Payload())
            {
                var manifest = Manifest(zip);
                foreach (var pair in manifest)
                {
                    // Entry paths are confined to the temp folder before any file is created.
                    var output = SafePath(temp, pair.Key); Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                    using (var source = (zip.Entries.FirstOrDefault(x => x.FullName.Replace('\\', '/').Equals(pair.Key, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException("Thiếu file " + pair.Key)).Open())
                    using (var file = File.Create(output)) source.CopyTo(file);
                    // Re-reads the written file from disk and compares it with the manifest hash.
                    using var check = File.OpenRead(output); if (!Convert.ToHexString(SHA256.HashData(check)).Equals(pair.Value, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("File không toàn vẹn: " + pair.Key);
                }
                // Only the manifest keys are listed here, so Remove deletes those files plus
                // Uninstall.exe.
                File.WriteAllText(Path.Combine(temp, Marker), System.Text.Json.JsonSerializer.Serialize(new { product = Product, files = manifest.Keys.ToArray() }));
            }
            if (integrate) File.Copy(Environment.ProcessPath!, Path.Combine(temp, "Uninstall.exe"));
            // The timestamp has second resolution, for example target.previous-20240101120000.
            if (Directory.Exists(target)) { backup = target + ".previous-" + DateTime.Now.ToString("yyyyMMddHHmmss"); Directory.Move(target, backup); }
            // From here on, a failure no longer deletes temp or restores the backup.
            Directory.Move(temp, target); installed = true;
            if (integrate)
            {
                CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "THE ISLE FENDAFEN Overlay Native.lnk"), Path.Combine(target, Exe));
                CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "THE ISLE FENDAFEN Overlay Native.lnk"), Path.Combine(target, Exe));
                using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
                // UninstallString calls Uninstall.exe with --uninstall, which reaches the
                // uninstall branch in Main.
                key.SetValue("DisplayName", "THE ISLE FENDAFEN Overlay Native"); key.SetValue("DisplayVersion", "2.0.17"); key.SetValue("Publisher", "THE ISLE FENDAFEN"); key.SetValue("InstallLocation", target); key.SetValue("DisplayIcon", Path.Combine(target, Exe)); key.SetValue("UninstallString", "\"" + Path.Combine(target, "Uninstall.exe") + "\" --uninstall"); key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
            }
            // The backup is deleted only after the swap and all integration steps have succeeded.
            if (backup is not null && Directory.Exists(backup)) Directory.Delete(backup, true);
        }
        catch { if (!installed && Directory.Exists(temp)) Directory.Delete(temp, true); if (!installed && backup is not null && !Directory.Exists(target) && Directory.Exists(backup)) Directory.Move(backup, target); throw; }
    }

    /// <summary>
    /// Writes a .lnk through the late-bound WScript.Shell COM object; ",0" picks the first icon in
    /// the target file.
    /// </summary>
    private static void CreateShortcut(string path, string target)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell")!; dynamic shell = Activator.CreateInstance(shellType)!; dynamic shortcut = shell.CreateShortcut(path);
        try { shortcut.TargetPath = target; shortcut.WorkingDirectory = Path.GetDirectoryName(target)!; shortcut.IconLocation = target + ",0"; shortcut.Description = "THE ISLE FENDAFEN Overlay Native"; shortcut.Save(); }
        finally { MarshalRelease(shortcut); MarshalRelease(shell); }
    }
    /// <summary>
    /// Drops all runtime references to the COM object at once, rather than waiting for
    /// finalisation.
    /// </summary>
    private static void MarshalRelease(object value) => System.Runtime.InteropServices.Marshal.FinalReleaseComObject(value);

    private static void Remove(string path)
    {
        // Only the default install folder can be removed, compared case-insensitively.
        var target = Path.GetFullPath(path); if (!target.Equals(DefaultTarget, StringComparison.OrdinalIgnoreCase)) throw new IOException("Thư mục gỡ cài đặt không hợp lệ.");
        var markerPath = Path.Combine(target, Marker); using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(markerPath));
        if (doc.RootElement.GetProperty("product").GetString() != Product) throw new IOException("Sai ứng dụng.");
        // Each listed name goes through SafePath, so a marker entry cannot delete outside target.
        foreach (var file in doc.RootElement.GetProperty("files").EnumerateArray()) { var p = SafePath(target, file.GetString()!); if (File.Exists(p)) File.Delete(p); }
        var remover = Path.Combine(target, "Uninstall.exe");
        // Up to 30 tries 100 ms apart, about 3 seconds, wait for the launching uninstaller to
        // exit. Only IOException is retried.
        for (var i = 0; i < 30 && File.Exists(remover); i++) { try { File.Delete(remover); } catch (IOException) { System.Threading.Thread.Sleep(100); } }
        // Longer paths come first, so child folders are emptied before their parents. Only empty
        // folders are deleted, so unlisted files such as personal settings are left in place.
        File.Delete(markerPath); foreach (var dir in Directory.GetDirectories(target, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length)) if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); if (!Directory.EnumerateFileSystemEntries(target).Any()) Directory.Delete(target);
        foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs }) { var shortcut = Path.Combine(Environment.GetFolderPath(folder), "THE ISLE FENDAFEN Overlay Native.lnk"); if (File.Exists(shortcut)) File.Delete(shortcut); }
        // With false, a missing key does not throw.
        Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false); MessageBox.Show("Đã gỡ THE ISLE FENDAFEN Overlay Native.", "Hoàn tất");
    }
}
