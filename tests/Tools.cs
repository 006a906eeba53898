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
        public static readonly string Exe = typeof(ScenePrinter).Assembly.Location;
        static string FindRoot() { var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent; return d.FullName; }
        public static string Temp() { string d = Path.Combine(Path.GetTempPath(), "quatatec-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
        public static Process Start(string file, string arguments) {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }
        public static (int Code, string Output, string Error) Run(string file, string arguments) {
            using (var p = Start(file, arguments)) {
                var error = p.StandardError.ReadToEndAsync(); string output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(file + " " + arguments); }
                return (p.ExitCode, output, error.Result);
            }
        }
        public static (int Code, string Output, string Error) Connector(string arguments) { return Run("mono", "\"" + Exe + "\" " + arguments); }
        public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
    }
}
