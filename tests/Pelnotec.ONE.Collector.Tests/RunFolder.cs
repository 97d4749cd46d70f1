/*
 * Runs the collector service executable under mono in an isolated copy of the repository's bin
 * folder. Environment variables point the child's registry and event log at folders inside that
 * copy. It is started with "-run", and its merged stdout and stderr are polled until a condition
 * holds. A blank line then goes to stdin, and the test waits for exit. OneCloud reuses the static
 * Start and WaitFor helpers to launch a helper HTTP server on a loopback port. Reader callbacks
 * append output on other threads while the test thread polls it, so every append and read locks
 * the shared StringBuilder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Pelnotec.ONE.Collector.Tests
{
    /// <summary>
    /// A copy of the built run folder with its own Mono registry and event log, started in
    /// console mode as a user would.
    /// </summary>
    internal sealed class RunFolder : IDisposable
    {
        /// <summary>
        /// Static, so the upward search runs once and every instance copies from the same bin
        /// folder.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();
        /// <summary>
        /// A GUID without dashes gives each instance its own folder, so tests never share files,
        /// registry or event log.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "one-run-" + Guid.NewGuid().ToString("N"));

        public RunFolder()
        {
            CopyFolder(Path.Combine(RepoRoot, "bin"), Dir);
        }

        /// <summary>
        /// Joins Dir with any number of segments, e.g. run["registry", "LocalMachine"] gives
        /// Dir/registry/LocalMachine.
        /// </summary>
        public string this[params string[] parts] => Path.Combine(new[] { Dir }.Concat(parts).ToArray());

        public string Write(string relativePath, string text)
        {
            var path = this[relativePath];
            // Creates missing parent folders, so a path like "logs/old.log" works on a fresh copy.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void Setting(string key, string value)
        {
            var configFile = this["Pelnotec.ONE.Collector.Service.exe.config"];
            var config = XDocument.Load(configFile);
            // Single throws if no add element has this key, or if more than one does.
            config.Descendants("add").Single(x => (string)x.Attribute("key") == key).SetAttributeValue("value", value);
            config.Save(configFile);
        }

        /// <summary>
        /// Creates the service's registry key, below which the per-plug-in values are written.
        /// </summary>
        public void CreateServiceKey()
        {
            // A directory below the folder passed as MONO_REGISTRY_PATH in Run stands for this
            // key.
            Directory.CreateDirectory(this["registry", "LocalMachine", "software", "pelnotec", "pelnotec one collector service"]);
        }

        /// <summary>
        /// Runs the exe with "-run" and the arguments, presses Enter once all the given texts have
        /// been printed (or done holds), and returns the whole output.
        /// </summary>
        public string Run(string arguments, params string[] waitFor)
        {
            // Done once every given text appears in the output so far; with no texts All is true
            // and Enter is sent at once.
            return Run(arguments, output => waitFor.All(output.Contains));
        }

        public string Run(string arguments, Func<string, bool> done)
        {
            var startInfo = new ProcessStartInfo("mono", $"Pelnotec.ONE.Collector.Service.exe -run {arguments}")
            {
                WorkingDirectory = Dir
            };
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = this["registry"];
            startInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + this["eventlog"];

            var output = new StringBuilder();
            using (var process = Start(startInfo, output))
            {
                // WaitFor gives up after 90 seconds, so Enter is still sent and the caller gets
                // whatever output exists.
                WaitFor(output, done);
                // This blank line is the Enter that ends console mode.
                process.StandardInput.WriteLine();
                // Allows 30 seconds for a clean shutdown before killing; the untimed WaitForExit
                // after it also waits for the redirected streams to drain, so Output sees the last
                // lines.
                if (!process.WaitForExit(30000))
                {
                    process.Kill();
                }
                process.WaitForExit();
            }

            return Output(output);
        }

        public void Dispose()
        {
            // An IOException, such as a file still in use, leaves the folder behind rather than
            // failing the test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        public static string Output(StringBuilder output)
        {
            // The lock matches the one in the data handlers, so a read never overlaps an append.
            lock (output) return output.ToString();
        }

        public static Process Start(ProcessStartInfo startInfo, StringBuilder output)
        {
            // Redirecting standard streams requires UseShellExecute to be false.
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            var process = new Process { StartInfo = startInfo };
            // At end of stream e.Data is null, which appends an empty line.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static void WaitFor(StringBuilder output, Func<string, bool> done)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 100 ms; done sees a full snapshot of the output each time.
            while (watch.Elapsed < TimeSpan.FromSeconds(90) && !done(Output(output)))
            {
                Thread.Sleep(100);
            }
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var folder in Directory.GetDirectories(from))
                CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        private static string FindRepoRoot()
        {
            // CodeBase is a file URI; LocalPath turns it into a plain path to the test assembly.
            var dir = Path.GetDirectoryName(new Uri(typeof(RunFolder).Assembly.CodeBase).LocalPath);
            // Walks up one folder at a time; if no ancestor holds the file, dir becomes null at
            // the root and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "PelnotecONECollector.slnx")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    /// <summary>
    /// The ONE stand-in from the run folder, listening on a free loopback port.
    /// </summary>
    internal sealed class OneCloud : IDisposable
    {
        public readonly string Address;
        private readonly StringBuilder _output = new StringBuilder();
        private readonly Process _process;

        public OneCloud()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped before launch so the
            // child can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            // The exe path is quoted so spaces in it survive; the address is the only argument.
            _process = RunFolder.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(RunFolder.RepoRoot, "bin", "OneCloud", "OneCloud.exe")}\" {Address}"), _output);
            // Blocks until the child prints "listening", or for 90 seconds at most.
            RunFolder.WaitFor(_output, x => x.Contains("listening"));
        }

        public string Output => RunFolder.Output(_output);

        public void Dispose()
        {
            // Kills without waiting for exit.
            _process.Kill();
            _process.Dispose();
        }
    }
}
