/*
 * Keeps a small cache of versioned setup executables and lets the user rerun one. The
 * "--register-installer" command copies a setup file into a per-user or machine-wide Installers
 * folder, checks it with SHA-256, writes a ".sha256" sidecar beside it, and then prunes that
 * folder. With no arguments, LoadInstallers merges both folders and marks each entry valid only
 * when its sidecar matches the file's current hash. RecoveryForm then lists the entries beside the
 * version read from the registry uninstall entry. "--self-test" checks pruning in a temporary
 * folder, and any exception ends in a warning dialog and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace FormulaTracer.Recovery
{
    internal static class Program
    {
        /// <summary>
        /// Number of highest versions Prune keeps per folder; SelfTest expects exactly this many to
        /// survive after it creates four.
        /// </summary>
        private const int RetainedInstallerCount = 3;

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // Commands are checked in order, and any other non-empty argument list is rejected
                // below, so the form opens only when there are no arguments.
                if (args.Length != 0 && args[0] == "--register-installer")
                {
                    // Expected arguments are the command, the installer path, a four-part version
                    // and a scope of "user" or "machine"; Version.Parse throws on malformed text,
                    // which the catch reports.
                    if (args.Length != 4) throw new ArgumentException("Expected installer, version and scope.");
                    RegisterInstaller(args[1], Version.Parse(args[2]), args[3]);
                    return 0;
                }
                if (args.Length != 0 && args[0] == "--self-test")
                {
                    SelfTest();
                    return 0;
                }
                if (args.Length != 0) throw new ArgumentException("Unknown recovery command.");

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new RecoveryForm(LoadInstallers(), ReadInstalledVersion()));
                return 0;
            }
            catch (Exception ex)
            {
                // There is no window yet, so the owner is null and the dialog centres on the
                // screen.
                FormulaTracer.Shared.StandaloneDialog.Show(
                    Localized("Trace Logic Recovery could not start.\n\n",
                        "Не удалось запустить восстановление Trace Logic.\n\n") + ex.Message,
                    "Trace Logic Recovery", true, null);
                return 1;
            }
        }

        private static void RegisterInstaller(string sourcePath, Version version, string scope)
        {
            sourcePath = Path.GetFullPath(sourcePath ?? string.Empty);
            if (!File.Exists(sourcePath) || !string.Equals(Path.GetExtension(sourcePath), ".exe", StringComparison.OrdinalIgnoreCase))
                throw new FileNotFoundException("Setup file was not found.", sourcePath);
            // Revision is -1 when fewer than four parts were given, so "1.2.3" is rejected here
            // and the ToString(4) calls below cannot fail on a short version.
            if (version == null || version.Revision < 0) throw new ArgumentException("A four-part version is required.");

            string root = RecoveryRoot(scope);
            string directory = Path.Combine(root, "Installers");
            Directory.CreateDirectory(directory);
            string target = Path.Combine(directory, "TraceLogicSetup-" + version.ToString(4) + ".exe");
            string hash = Hash(sourcePath);

            // Registering identical bytes again for an existing version only rewrites the sidecar,
            // while different bytes for that version throw, so a cached installer is never
            // replaced.
            if (File.Exists(target))
            {
                if (!string.Equals(Hash(target), hash, StringComparison.Ordinal))
                    throw new InvalidDataException("A different installer already exists for version " + version.ToString(4) + ".");
            }
            else
            {
                // The copy is written under a ".new" name and hashed before the move, so it takes
                // an installer name only once its bytes match the source.
                string temporary = target + ".new";
                File.Copy(sourcePath, temporary, true);
                if (!string.Equals(Hash(temporary), hash, StringComparison.Ordinal)) throw new InvalidDataException("Cached installer verification failed.");
                File.Move(temporary, target);
            }
            // The sidecar holds 64 lowercase hex characters plus a newline, which ReadDirectory
            // trims away.
            File.WriteAllText(target + ".sha256", hash + Environment.NewLine);
            Prune(directory);
        }

        private static string RecoveryRoot(string scope)
        {
            // Scope is matched case-insensitively: "machine" maps under CommonApplicationData and
            // "user" under LocalApplicationData, both with the same subfolders.
            if (string.Equals(scope, "machine", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TraceLogic", "Recovery");
            if (string.Equals(scope, "user", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TraceLogic", "Recovery");
            throw new ArgumentException("Recovery scope must be user or machine.");
        }

        private static void Prune(string directory)
        {
            // Validity plays no part here, so the three highest versions stay whatever their hash
            // state. Files whose names do not parse are skipped by ReadDirectory and are never
            // deleted.
            var retained = ReadDirectory(directory).OrderByDescending(x => x.Version).ToList();
            foreach (var stale in retained.Skip(RetainedInstallerCount))
            {
                File.Delete(stale.Path);
                string metadata = stale.Path + ".sha256";
                if (File.Exists(metadata)) File.Delete(metadata);
            }
        }

        private static List<InstallerEntry> LoadInstallers()
        {
            // Uses the same two folders RecoveryRoot builds, with the user folder listed first.
            string[] directories = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TraceLogic", "Recovery", "Installers"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TraceLogic", "Recovery", "Installers")
            };
            // When both folders hold the same version, ordering by IsValid puts true first, so a
            // valid copy wins over a damaged one; on a tie, the stable sort keeps the user-folder
            // copy. The final order is newest first, and the form selects index 0.
            return directories.SelectMany(ReadDirectory).GroupBy(x => x.Version)
                .Select(group => group.OrderByDescending(x => x.IsValid).First())
                .OrderByDescending(x => x.Version).ToList();
        }

        /// <summary>
        /// This is a lazy iterator, so nothing runs, not even the existence check, until it is
        /// enumerated. A missing folder yields nothing.
        /// </summary>
        private static IEnumerable<InstallerEntry> ReadDirectory(string directory)
        {
            if (!Directory.Exists(directory)) yield break;
            foreach (string path in Directory.EnumerateFiles(directory, "*.exe", SearchOption.TopDirectoryOnly))
            {
                Version version = ParseVersion(Path.GetFileName(path));
                if (version == null) continue;
                string metadata = path + ".sha256";
                // A missing sidecar gives an empty string, which fails the length check, so the
                // entry is marked damaged without hashing the file.
                string expected = File.Exists(metadata) ? File.ReadAllText(metadata).Trim().ToLowerInvariant() : string.Empty;
                bool valid = expected.Length == 64 && string.Equals(Hash(path), expected, StringComparison.Ordinal);
                yield return new InstallerEntry(version, path, valid);
            }
        }

        private static Version ParseVersion(string fileName)
        {
            // The prefix is matched case-sensitively and the extension case-insensitively; either
            // of the two prefixes is accepted.
            string prefix = fileName.StartsWith("TraceLogicSetup-", StringComparison.Ordinal) ? "TraceLogicSetup-"
                : fileName.StartsWith("FormulaTracerSetup-", StringComparison.Ordinal) ? "FormulaTracerSetup-" : null;
            if (prefix == null || !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
            Version version;
            return Version.TryParse(fileName.Substring(prefix.Length, fileName.Length - prefix.Length - 4), out version) && version.Revision >= 0 ? version : null;
        }

        /// <summary>
        /// Produces lowercase hex without dashes, the same format RegisterInstaller writes to
        /// sidecars; FileShare.Read still lets other readers open the file.
        /// </summary>
        private static string Hash(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }

        private static Version ReadInstalledVersion()
        {
            // Searches HKCU, then HKLM, each in the 64-bit view and then the 32-bit view, and
            // returns the first DisplayVersion that parses. A missing key gives null, which
            // Convert.ToString turns into an empty string that fails to parse. Registry errors are
            // swallowed, and null means the version was not found.
            foreach (Microsoft.Win32.RegistryHive hive in new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine })
            foreach (Microsoft.Win32.RegistryView view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
                    using (Microsoft.Win32.RegistryKey key = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{1F6D7F1C-9F67-42C3-81EA-76340E985C2A}_is1"))
                    {
                        Version version;
                        if (Version.TryParse(Convert.ToString(key?.GetValue("DisplayVersion")), out version)) return version;
                    }
                } catch { }
            }
            return null;
        }

        private static string Localized(string english, string russian)
        {
            // Any UI language other than Russian gets the English text.
            return string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "ru", StringComparison.OrdinalIgnoreCase) ? russian : english;
        }

        private static void SelfTest()
        {
            // A unique temporary folder keeps runs apart, and the finally block deletes it even
            // when the check throws.
            string root = Path.Combine(Path.GetTempPath(), "TraceLogic-Recovery-Test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    string path = Path.Combine(root, "TraceLogicSetup-0.31." + i + ".0.exe");
                    File.WriteAllText(path, "test-" + i);
                    File.WriteAllText(path + ".sha256", Hash(path));
                }
                Prune(root);
                var remaining = ReadDirectory(root).OrderByDescending(x => x.Version).ToList();
                if (remaining.Count != RetainedInstallerCount || remaining.Any(x => !x.IsValid) || remaining[0].Version.ToString(4) != "0.31.3.0")
                    throw new InvalidOperationException("Recovery retention self-test failed.");
            }
            finally { Directory.Delete(root, true); }
        }

        /// <summary>
        /// An immutable list item; the ListBox displays it through ToString.
        /// </summary>
        private sealed class InstallerEntry
        {
            internal InstallerEntry(Version version,string path,bool isValid){Version=version;Path=path;IsValid=isValid;}
            internal Version Version { get; }
            internal string Path { get; }
            internal bool IsValid { get; }
            public override string ToString() { return Version.ToString(4) + (IsValid?string.Empty:Localized(" — damaged"," — повреждён")); }
        }

        private sealed class RecoveryForm : Form
        {
            private readonly ListBox versions;
            private readonly Button restore;
            internal RecoveryForm(IReadOnlyCollection<InstallerEntry> installers,Version installedVersion)
            {
                Text=Localized("Trace Logic Recovery","Trace Logic Recovery");
                Width=470;Height=330;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;StartPosition=FormStartPosition.CenterScreen;
                // If icon extraction fails, the form keeps its default icon.
                try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
                Label intro=new Label(){Left=18,Top=18,Width=418,Height=48,Text=Localized("Select a verified installer to repair Trace Logic or return to an earlier version.","Выберите проверенный установщик, чтобы восстановить Trace Logic или вернуться к предыдущей версии.")};
                Controls.Add(intro);
                Label installed=new Label(){Left=18,Top=72,Width=418,Height=22,Text=Localized("Installed version: ","Установленная версия: ")+(installedVersion==null?Localized("not detected","не определена"):installedVersion.ToString(4))};
                Controls.Add(installed);
                versions=new ListBox(){Left=18,Top=100,Width=418,Height=105};
                foreach(InstallerEntry entry in installers) versions.Items.Add(entry);
                // Nothing is selected yet, so the button starts disabled. The handler below is
                // attached before index 0 is selected, so that selection sets the real state;
                // selecting first would leave the button disabled.
                Controls.Add(versions);restore=new Button(){Left=214,Top=225,Width=135,Height=30,Text=Localized("Restore version","Восстановить"),Enabled=versions.SelectedItem is InstallerEntry initial&&initial.IsValid};
                restore.Click+=RestoreClick;Controls.Add(restore);
                versions.SelectedIndexChanged+=delegate{restore.Enabled=versions.SelectedItem is InstallerEntry selected&&selected.IsValid;};
                if(versions.Items.Count>0)versions.SelectedIndex=0;
                // Its DialogResult closes the form on a click or on Esc.
                Button close=new Button(){Left=359,Top=225,Width=77,Height=30,Text=Localized("Cancel","Отмена"),DialogResult=DialogResult.Cancel};Controls.Add(close);CancelButton=close;
            }
            private void RestoreClick(object sender,EventArgs eventArgs)
            {
                InstallerEntry entry=versions.SelectedItem as InstallerEntry;
                // IsValid was computed when the list loaded and is not re-hashed at this point.
                if(entry==null||!entry.IsValid)return;
                // Restoring is refused while any process named EXCEL is running.
                if(Process.GetProcessesByName("EXCEL").Length>0){
                    FormulaTracer.Shared.StandaloneDialog.Show(Localized("Close every Excel window, then try again.","Закройте все окна Excel и повторите попытку."),"Trace Logic Recovery", true,this);
                    return;
                }
                if(!FormulaTracer.Shared.StandaloneDialog.Confirm(Localized("Install Trace Logic ","Установить Trace Logic ")+entry.Version.ToString(4)+"?","Trace Logic Recovery",this))return;
                // Shell execution launches the installer without waiting for it. Closing the form
                // ends Application.Run, so Main returns 0.
                Process.Start(new ProcessStartInfo(entry.Path){UseShellExecute=true});Close();
            }
        }
    }
}
