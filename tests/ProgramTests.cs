/*
 * Runs the updater and recovery programs inside a MonoSandbox and checks their exit codes, the
 * updater's log, the recovery installer cache and the marker files left by the stub installer and
 * Excel. Helpers copy the stub installer into sandbox folders and build the updater's arguments: a
 * Base64 path, a byte length and a lowercase hex SHA-256. Text can be appended to a copy so that
 * each build hashes differently. The window test drives the recovery window on a sandbox display
 * through xdotool, finding windows by title regex and clicking fixed coordinates.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace FormulaTracer.Tests
{
    public class ProgramTests
    {
        private const string Updater = "FormulaTracer.Updater";
        private const string Recovery = "FormulaTracer.Recovery";
        /// <summary>
        /// Every test works on copies of this stub, never on the stub in place.
        /// </summary>
        private static readonly string Installer = Path.Combine(MonoSandbox.Root, "stubs", "installer", "TraceLogicSetup.exe");

        private static string Hash(string path)
        {
            // Yields 64 lowercase hex characters; the "uppercase" case below shows that the
            // updater refuses the same digest in capitals.
            return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
        }

        private static string CopyInstaller(string directory, string name, string extra = "")
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, name);
            // File.Copy without overwrite throws if the target already exists, so each call needs
            // a fresh name or folder.
            File.Copy(Installer, path);
            File.AppendAllText(path, extra);
            return path;
        }

        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        private static string Log(MonoSandbox sandbox)
        {
            string path = Path.Combine(sandbox.LocalData, "Updates", "updater-helper.log");
            // A missing log reads as empty, so Assert.Contains fails with a normal message instead
            // of a file exception.
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        [Fact]
        public void UpdaterStartsVerifiedInstaller()
        {
            using (var sandbox = new MonoSandbox())
            {
                string setup = CopyInstaller(Path.Combine(sandbox.LocalData, "Updates"), "TraceLogicSetup.exe");

                int exitCode = sandbox.Run(Updater, Base64(setup), new FileInfo(setup).Length.ToString(), Hash(setup), "abc,999999999");

                Assert.Equal(0, exitCode);
                // The installer runs after the updater has exited, so the test polls for the log
                // that the stub writes beside the setup file.
                MonoSandbox.WaitFor(() => File.Exists(setup.Replace("TraceLogicSetup.exe", "installer-stub.log")), "the installer");
                Assert.Contains("Starting verified installer: " + setup, Log(sandbox));
            }
        }

        [Theory]
        [InlineData("count")]
        [InlineData("outside")]
        [InlineData("size")]
        [InlineData("hash")]
        [InlineData("uppercase")]
        public void UpdaterRejectsBadInstallCommands(string fault)
        {
            using (var sandbox = new MonoSandbox())
            {
                // "UpdatesOld" is a sibling folder whose name starts with "Updates", so the file
                // sits next to the expected folder rather than inside it.
                string setup = CopyInstaller(Path.Combine(sandbox.LocalData, fault == "outside" ? "UpdatesOld" : "Updates"), "TraceLogicSetup.exe");
                string hash = Hash(setup);
                // Each fault changes one argument. The "size" fault adds 1 to the length. The
                // "hash" fault drops the first hex digit and appends "0", which keeps 64
                // characters but changes the value.
                string[] arguments =
                {
                    Base64(setup),
                    (new FileInfo(setup).Length + (fault == "size" ? 1 : 0)).ToString(),
                    fault == "hash" ? hash.Substring(1) + "0" : fault == "uppercase" ? hash.ToUpperInvariant() : hash,
                    ""
                };

                // The "count" fault passes only the first three arguments.
                int exitCode = sandbox.Run(Updater, arguments.Take(fault == "count" ? 3 : 4).ToArray());

                Assert.Equal(1, exitCode);
                Assert.Contains(" ERROR ", Log(sandbox));
                // No stub log means the installer was never started.
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(setup), "installer-stub.log")));
            }
        }

        [Fact]
        public void UpdaterLaunchesExcelFromAppPaths()
        {
            using (var sandbox = new MonoSandbox())
            {
                // Waiting for the registration script to exit ensures Excel is registered before
                // the updater looks it up.
                sandbox.Start("sh", null, Path.Combine(MonoSandbox.Root, "stubs", "excel", "register.sh")).WaitForExit();

                Assert.Equal(0, sandbox.Run(Updater, "--launch-excel"));
                // Excel starts asynchronously, so the process count is polled.
                MonoSandbox.WaitFor(() => sandbox.ExcelProcesses().Length == 1, "Excel");
            }
        }

        [Fact]
        public void UpdaterReportsMissingExcel()
        {
            using (var sandbox = new MonoSandbox())
            {
                Assert.Equal(1, sandbox.Run(Updater, "--launch-excel"));
                Assert.Contains("EXCEL LAUNCH ERROR", Log(sandbox));
            }
        }

        [Fact]
        public void RegisterInstallerCachesAndPrunes()
        {
            using (var sandbox = new MonoSandbox())
            {
                string cache = Path.Combine(sandbox.LocalData, "Recovery", "Installers");
                // Builds are registered out of order (2, 1, 4, 3). The cache then keeps 2, 3 and 4
                // and drops 1, so retention follows version, not arrival.
                foreach (int build in new[] { 2, 1, 4, 3 })
                {
                    string setup = CopyInstaller(Path.Combine(sandbox.Home, "in" + build), "setup.exe", "# " + build);
                    Assert.Equal(0, sandbox.Run(Recovery, "--register-installer", setup, "1.0.0." + build, "user"));
                }

                Assert.Equal(new[] { "TraceLogicSetup-1.0.0.2.exe", "TraceLogicSetup-1.0.0.3.exe", "TraceLogicSetup-1.0.0.4.exe" },
                    Directory.GetFiles(cache, "*.exe").Select(Path.GetFileName).OrderBy(name => name));
                string cached = Path.Combine(cache, "TraceLogicSetup-1.0.0.4.exe");
                // Each cached installer has a sidecar file holding its digest plus a newline.
                Assert.Equal(Hash(cached) + "\n", File.ReadAllText(cached + ".sha256"));
                // The "# 4" suffix makes each build's bytes unique, so this shows the newest
                // version holds build 4's content.
                Assert.Equal(Hash(Path.Combine(sandbox.Home, "in4", "setup.exe")), Hash(cached));
            }
        }

        /// <summary>
        /// Cases: different content under an already registered version, a three-part version,
        /// scope "everyone", and a file that does not exist.
        /// </summary>
        [Theory]
        [InlineData("in2/setup.exe", "1.0.0.4", "user")]
        [InlineData("in4/setup.exe", "1.0.4", "user")]
        [InlineData("in4/setup.exe", "1.0.0.4", "everyone")]
        [InlineData("in4/missing.exe", "1.0.0.5", "user")]
        public void RegisterInstallerRefusesBadInput(string file, string version, string scope)
        {
            using (var sandbox = new MonoSandbox())
            {
                CopyInstaller(Path.Combine(sandbox.Home, "in2"), "setup.exe", "# 2");
                string setup = CopyInstaller(Path.Combine(sandbox.Home, "in4"), "setup.exe", "# 4");
                Assert.Equal(0, sandbox.Run(Recovery, "--register-installer", setup, "1.0.0.4", "user"));

                Assert.Equal(1, sandbox.Run(Recovery, "--register-installer", Path.Combine(sandbox.Home, file), version, scope));
                string cache = Path.Combine(sandbox.LocalData, "Recovery", "Installers");
                // Single() also checks that the refused call left exactly one cached installer,
                // still the one from the first registration.
                Assert.Equal(Hash(setup), Hash(Directory.GetFiles(cache, "*.exe").Single()));
            }
        }

        [Fact]
        public void SelfTestPassesAndUnknownCommandFails()
        {
            using (var sandbox = new MonoSandbox())
            {
                Assert.Equal(0, sandbox.Run(Recovery, "--self-test"));
                // An unrecognised command exits with 1.
                Assert.Equal(1, sandbox.Run(Recovery, "--repair"));
            }
        }

        [Fact]
        public void RecoveryWindowRestoresAfterExcelIsClosed()
        {
            using (var sandbox = new MonoSandbox())
            {
                string setup = CopyInstaller(sandbox.Home, "setup.exe");
                Assert.Equal(0, sandbox.Run(Recovery, "--register-installer", setup, "1.0.0.4", "user"));
                string display = sandbox.StartDisplay();
                Process excel = sandbox.Start(Path.Combine(MonoSandbox.Root, "stubs", "excel", "excel.exe"), null);
                Process window = sandbox.Start("mono", display, MonoSandbox.Program(Recovery));
                string main = MonoSandbox.WaitFor(() => Windows(display, "^Trace Logic Recovery$").SingleOrDefault(), "the recovery window");
                MonoSandbox.WaitFor(() => sandbox.ExcelProcesses().Length == 1, "Excel");

                // While Excel runs, clicking this point of the main window brings up the
                // close-Excel warning.
                string warning = ClickUntil(display, main, 281, 240, "^Close every Excel window, then try again.$");
                // This click must close the warning. While any dialog is open, ClickUntil stops
                // clicking and the next wait would time out.
                Click(display, warning, 408, 118);
                excel.Kill();
                excel.WaitForExit();
                // With Excel gone, the same click now asks to confirm the install of the cached
                // version.
                string confirm = ClickUntil(display, main, 281, 240, "^Install Trace Logic 1.0.0.4\\?$");
                Click(display, confirm, 316, 118);

                // The recovery window should close by itself with exit code 0 within 30 seconds.
                Assert.True(window.WaitForExit(30000));
                Assert.Equal(0, window.ExitCode);
                string log = Path.Combine(sandbox.LocalData, "Recovery", "Installers", "installer-stub.log");
                // The stub writes its log in the cache folder, and the log names the cached
                // installer it was started as.
                Assert.Contains("TraceLogicSetup-1.0.0.4.exe", MonoSandbox.WaitFor(() => File.Exists(log) ? File.ReadAllText(log) : null, "the installer"));
            }
        }

        /// <summary>
        /// Clicks a point of the window, again every few seconds while no dialog is open, until a
        /// dialog showing the text appears, and returns that dialog.
        /// </summary>
        private static string ClickUntil(string display, string window, int x, int y, string text)
        {
            // Null means no click has been made yet, so the first poll clicks at once.
            Stopwatch lastClick = null;
            return MonoSandbox.WaitFor(() =>
            {
                // Any window with the recovery title other than the main one counts as the open
                // dialog.
                string dialog = Windows(display, "^Trace Logic Recovery$").FirstOrDefault(id => id != window);
                // While a dialog is open, nothing is clicked. The dialog is returned only once a
                // window matching the text exists; otherwise polling continues.
                if (dialog != null) return Windows(display, text).Length != 0 ? dialog : null;
                // Clicks repeat every 3 seconds while no dialog is open, in case an earlier click
                // was missed.
                if (lastClick == null || lastClick.Elapsed.TotalSeconds > 3)
                {
                    Click(display, window, x, y);
                    lastClick = Stopwatch.StartNew();
                }
                return null;
            }, text);
        }

        private static void Click(string display, string window, int x, int y)
        {
            // The coordinates are relative to the given window.
            XDoTool(display, "mousemove", "--window", window, x.ToString(), y.ToString(), "click", "1");
        }

        private static string[] Windows(string display, string name)
        {
            // xdotool prints one window id per line. Empty output becomes an empty array, and name
            // is matched as a regex.
            return XDoTool(display, "search", "--name", name).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        private static string XDoTool(string display, params string[] arguments)
        {
            var info = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string argument in arguments) info.ArgumentList.Add(argument);
            info.Environment["DISPLAY"] = display;
            using (Process process = Process.Start(info))
            {
                // Standard error is read asynchronously and discarded, so a full error pipe cannot
                // stall the process while standard output is read to the end.
                process.ErrorDataReceived += delegate { };
                process.BeginErrorReadLine();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
