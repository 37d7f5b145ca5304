/*
 * Runs as a separate helper process with two modes. Given only "--launch-excel", it finds Excel's
 * path in the registry App Paths keys and starts it. Otherwise it takes four arguments: a Base64
 * UTF-8 installer path, the byte size, a lowercase hex SHA-256, and comma-separated process IDs.
 * It checks these, verifies the file, waits for those processes to exit, verifies the file again
 * and starts the installer through the shell. Failures in either mode are appended to a log under
 * LocalApplicationData\TraceLogic\Updates and shown in a bilingual warning dialog, and the exit
 * code is 1; success returns 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace FormulaTracer.Updater
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // This mode is tested before the try so that LaunchExcel uses its own error handling;
            // the match is exact and case-sensitive.
            if (args.Length == 1 && string.Equals(args[0], "--launch-excel", StringComparison.Ordinal))
                return LaunchExcel();
            try
            {
                if (args.Length != 4) throw new ArgumentException("Expected installer, size, SHA-256 and process IDs.");
                // The path arrives Base64-encoded so spaces or quotes in it survive the command
                // line; a malformed string throws FormatException into the catch below.
                string installerPath = ValidateInstallerPath(Encoding.UTF8.GetString(Convert.FromBase64String(args[0])));
                long expectedSize;
                // NumberStyles.None rejects signs, whitespace and separators, so "+100" or " 100"
                // fail, and zero is rejected too.
                if (!long.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out expectedSize) || expectedSize <= 0) throw new ArgumentException("Invalid installer size.");
                string sha256 = args[2];
                // Only lowercase hex is accepted because Verify compares it ordinally against a
                // lowercased digest, so an uppercase hash is refused here.
                if (sha256.Length != 64 || sha256.Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f'))) throw new ArgumentException("Invalid installer SHA-256.");
                // Entries that do not parse are dropped, so an argument with no valid IDs yields
                // an empty array and no waiting at all.
                int[] processIds = ParseProcessIds(args[3]);
                Verify(installerPath, expectedSize, sha256);
                Log("Waiting for Excel to exit. PIDs=" + string.Join(",", processIds) + ".");
                WaitForProcesses(processIds);
                // The file is hashed again right before it starts, so any change to it during the
                // possibly long wait is caught.
                Verify(installerPath, expectedSize, sha256);
                Log("Starting verified installer: " + installerPath);
                // The helper does not wait for the installer; it returns 0 as soon as the process
                // has been started.
                Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
                return 0;
            }
            catch (Exception ex)
            {
                Log("ERROR " + ex);
                try
                {
                    // If the dialog itself fails, that error is ignored so the exit code is still
                    // 1.
                    FormulaTracer.Shared.StandaloneDialog.Show(
                        "Не удалось запустить обновление Trace Logic. Подробности записаны в журнал обновления.\n\nTrace Logic update could not be started. Details were written to the update log.",
                        "Trace Logic Updater", true);
                }
                catch { }
                return 1;
            }
        }

        private static int LaunchExcel()
        {
            try
            {
                string excelPath = FindExcelExecutable();
                if (string.IsNullOrWhiteSpace(excelPath) || !File.Exists(excelPath))
                    throw new FileNotFoundException("Microsoft Excel executable was not found.");
                Process.Start(new ProcessStartInfo(excelPath) { UseShellExecute = true });
                return 0;
            }
            catch (Exception ex)
            {
                Log("EXCEL LAUNCH ERROR " + ex);
                try
                {
                    FormulaTracer.Shared.StandaloneDialog.Show(
                        "Не удалось запустить Microsoft Excel. Попробуйте открыть Excel через его обычный ярлык.\n\nMicrosoft Excel could not be started. Try opening Excel from its normal shortcut.",
                        "Trace Logic", true);
                }
                catch { }
                return 1;
            }
        }

        private static string FindExcelExecutable()
        {
            // On a 64-bit system both registry views are searched, 64-bit first; LocalMachine is
            // searched before CurrentUser, so the first non-empty entry in that order wins.
            RegistryView[] views = Environment.Is64BitOperatingSystem
                ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new[] { RegistryView.Registry32 };
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (RegistryView view in views)
                {
                    try
                    {
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                        using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\excel.exe"))
                        {
                            // The key's default value holds the path; surrounding whitespace and
                            // quotes are stripped and variables expanded, so
                            // "\"%ProgramFiles%\X\EXCEL.EXE\"" becomes the expanded path without
                            // quotes.
                            string path = key?.GetValue(null) as string;
                            if (!string.IsNullOrWhiteSpace(path))
                                return Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
                        }
                    }
                    catch (Exception) { }
                }
            }
            // A null result makes LaunchExcel raise FileNotFoundException.
            return null;
        }

        private static string ValidateInstallerPath(string value)
        {
            // GetFullPath resolves ".." segments before the prefix test, so "Updates\..\x.exe" is
            // judged by where it really points; an empty or null value makes GetFullPath throw.
            string full = Path.GetFullPath(value ?? string.Empty);
            // The trailing separator keeps a sibling folder such as "UpdatesOld" from matching the
            // prefix.
            string root = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TraceLogic", "Updates")) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetExtension(full), ".exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Installer is outside the trusted update directory.");
            return full;
        }

        private static int[] ParseProcessIds(string value)
        {
            List<int> ids = new List<int>();
            foreach (string raw in (value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int id;
                if (int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0) ids.Add(id);
            }
            // Duplicates are removed so each process is waited for once.
            return ids.Distinct().ToArray();
        }

        /// <summary>
        /// Waits for the processes one after another with no timeout, so it blocks until every
        /// listed process has exited.
        /// </summary>
        private static void WaitForProcesses(IEnumerable<int> processIds)
        {
            foreach (int id in processIds)
            {
                try
                {
                    using (Process process = Process.GetProcessById(id))
                    {
                        process.WaitForExit();
                    }
                }
                catch (ArgumentException)
                {
                    // The process exited before this helper opened its handle.
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        private static void Verify(string path, long expectedSize, string expectedSha256)
        {
            FileInfo info = new FileInfo(path);
            // The size is checked first so a file of the wrong length is rejected without hashing.
            if (!info.Exists || info.Length != expectedSize) throw new InvalidDataException("Installer size does not match the signed manifest.");
            // FileShare.Read lets others read the file but blocks writers while it is hashed.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 hash = SHA256.Create())
            {
                // BitConverter yields "AB-CD-..." form, so the dashes are removed and the result
                // lowercased to match the required argument format.
                string actual = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
                if (!string.Equals(actual, expectedSha256, StringComparison.Ordinal)) throw new InvalidDataException("Installer SHA-256 does not match the signed manifest.");
            }
        }

        private static void Log(string message)
        {
            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TraceLogic", "Updates");
                Directory.CreateDirectory(root);
                // The "O" format writes a round-trip timestamp with offset; any logging error is
                // swallowed so it never replaces the error being reported.
                File.AppendAllText(Path.Combine(root, "updater-helper.log"), DateTimeOffset.Now.ToString("O") + " " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
