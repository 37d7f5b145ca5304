/*
 * Launches built programs under Mono, and Xvfb when a display is needed, with HOME, TMPDIR and the
 * Mono registry redirected into a new temporary folder. Every process started here is recorded.
 * Dispose kills those processes together with any EXCEL process whose executable lies inside that
 * folder, then deletes the folder. Program finds an executable by walking the solution tree under
 * Root. WaitFor polls for readiness between the start of a process and the assertions on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace FormulaTracer.Tests
{
    /// <summary>
    /// Runs the built programs under Mono as their users do, with HOME, TMPDIR and the machine
    /// registry in a fresh temporary folder and no DISPLAY unless one is given.
    /// </summary>
    internal sealed class MonoSandbox : IDisposable
    {
        /// <summary>
        /// Root is found by walking up from the test binaries until a folder containing
        /// FormulaTracer.sln is reached.
        /// </summary>
        internal static readonly string Root = FindRoot();
        private readonly List<Process> _processes = new List<Process>();

        internal MonoSandbox()
        {
            Home = Directory.CreateTempSubdirectory("formulatracer-").FullName;
        }

        internal string Home { get; }
        internal string LocalData { get { return Path.Combine(Home, ".local", "share", "TraceLogic"); } }

        internal static string Program(string name)
        {
            // Only files under a bin folder count. The most recently written copy wins, and First
            // throws if no copy exists.
            return Directory.EnumerateFiles(Root, name + ".exe", SearchOption.AllDirectories)
                .Where(path => path.Contains(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar))
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
        }

        internal Process Start(string file, string display, params string[] arguments)
        {
            return Start(file, display, false, arguments);
        }

        private Process Start(string file, string display, bool quiet, string[] arguments)
        {
            // In quiet mode both output streams are redirected so the caller can drain them.
            var info = new ProcessStartInfo(file) { RedirectStandardOutput = quiet, RedirectStandardError = quiet };
            foreach (string argument in arguments) info.ArgumentList.Add(argument);
            // Inherited display and XDG settings are removed so the child cannot reach the host's
            // desktop or data folders.
            foreach (string name in new[] { "DISPLAY", "XDG_DATA_HOME", "XDG_CONFIG_HOME" }) info.Environment.Remove(name);
            info.Environment["HOME"] = Home;
            info.Environment["TMPDIR"] = Home;
            info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Home, "machine-registry");
            if (display != null) info.Environment["DISPLAY"] = display;
            Process process = System.Diagnostics.Process.Start(info);
            // Recording the process lets Dispose stop it even if the test fails first.
            _processes.Add(process);
            return process;
        }

        /// <summary>Runs a program without a display and returns its exit code; its output is dropped.</summary>
        internal int Run(string program, params string[] arguments)
        {
            Process process = Start("mono", null, true, new[] { Program(program) }.Concat(arguments).ToArray());
            // The empty handlers with asynchronous reads keep the redirected pipes drained, so the
            // child does not block writing output nobody reads. The program then gets 60 seconds
            // to exit.
            process.OutputDataReceived += delegate { };
            process.ErrorDataReceived += delegate { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (!process.WaitForExit(60000)) throw new TimeoutException(program + " did not exit.");
            return process.ExitCode;
        }

        /// <summary>Starts Xvfb on a free display number and returns that display.</summary>
        internal string StartDisplay()
        {
            // With -displayfd 1, Xvfb writes the display number it picked to standard output.
            // ReadLine waits for that number, and standard error is drained.
            Process xvfb = Start("Xvfb", null, true, new[] { "-displayfd", "1", "-screen", "0", "1024x768x24", "-nolisten", "tcp" });
            xvfb.ErrorDataReceived += delegate { };
            xvfb.BeginErrorReadLine();
            return ":" + xvfb.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Polls every 100 ms until probe returns a value other than the type's default. A probe
        /// returning false, 0 or null therefore counts as not ready.
        /// </summary>
        internal static T WaitFor<T>(Func<T> probe, string what, int seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                T value = probe();
                if (!EqualityComparer<T>.Default.Equals(value, default(T))) return value;
                Thread.Sleep(100);
            }
            throw new TimeoutException("Timed out waiting for " + what + ".");
        }

        /// <summary>Processes named EXCEL whose executable lies in this sandbox.</summary>
        internal Process[] ExcelProcesses()
        {
            return System.Diagnostics.Process.GetProcessesByName("EXCEL").Where(process =>
            {
                // Reads the /proc executable link. A process whose link cannot be read, or that
                // points outside Home, is left out.
                try { return new FileInfo("/proc/" + process.Id + "/exe").LinkTarget?.StartsWith(Home, StringComparison.Ordinal) == true; }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { return false; }
            }).ToArray();
        }

        public void Dispose()
        {
            // Each process is killed together with its child processes and given 5 seconds to
            // exit. InvalidOperationException, which covers processes that cannot be queried, is
            // ignored so the cleanup continues. Home is deleted recursively afterwards.
            foreach (Process process in _processes.Concat(ExcelProcesses()))
            {
                try { if (!process.HasExited) process.Kill(true); process.WaitForExit(5000); }
                catch (InvalidOperationException) { }
            }
            Directory.Delete(Home, true);
        }

        private static string FindRoot()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "FormulaTracer.sln"))) directory = directory.Parent;
            return directory.FullName;
        }
    }
}
