using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Melsavan.Connector.Tests {
    /// <summary>
    /// Runs the built programs with mono, as a user does, and finds the repository's files.
    /// </summary>
    static class Tools {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// This is the connector assembly itself, which Connector runs under mono.
        /// </summary>
        public static readonly string Exe = typeof(ScenePrinter).Assembly.Location;
        static string FindRoot() { var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent; return d.FullName; }
        public static string Temp() { string d = Path.Combine(Path.GetTempPath(), "quatatec-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
        public static Process Start(string file, string arguments) {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root };
            return Process.Start(info);
        }
        public static (int Code, string Output, string Error) Run(string file, string arguments) {
            using (var p = Start(file, arguments)) {
                var error = p.StandardError.ReadToEndAsync(); string output = p.StandardOutput.ReadToEnd();
                // After two minutes the child is killed, and the exception names the command that
                // hung.
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(file + " " + arguments); }
                return (p.ExitCode, output, error.Result);
            }
        }
        public static (int Code, string Output, string Error) Connector(string arguments) { return Run("mono", "\"" + Exe + "\" " + arguments); }
        public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
    }

    /// <summary>
    /// The shop stand-in as a process on a free port, with its own jobs folder.
    /// </summary>
    sealed class Shop : IDisposable {
        public readonly string Jobs = Tools.Temp(), Code;
        readonly Process process;
        public Shop() {
            process = Tools.Start("mono", "\"" + Path.Combine(Tools.Root, "stubs", "ShopStandIn", "bin", "Debug", "net48", "ShopStandIn.exe") + "\" " + Tools.FreePort() + " \"" + Jobs + "\"");
            Code = process.StandardOutput.ReadLine();
            process.StandardOutput.ReadToEndAsync();
        }
        public void Drop(string id, string printer, string scene) {
            File.WriteAllText(Path.Combine(Jobs, Guid.NewGuid().ToString("N") + ".json"), "{\"id\":\"" + id + "\",\"title\":\"Prova " + id + "\",\"printer\":\"" + printer + "\",\"scene\":" + scene + "}");
        }
        /// <summary>
        /// Before any acknowledgement arrives there is no file, and an empty array is returned.
        /// </summary>
        public string[] Acks() { string file = Path.Combine(Jobs, "acks.log"); return File.Exists(file) ? File.ReadAllLines(file) : new string[0]; }
        public void Dispose() { if (!process.HasExited) process.Kill(); process.Dispose(); }
    }
}
