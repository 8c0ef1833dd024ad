/*
 * Starts the python3 script with the port, the new folder and, if given, the old one. The
 * constructor returns only after the script's first output line starts with "serving", so tests
 * don't connect early. Dispose signals the script and waits for it to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace AOODownloader.Tests
{
    /// <summary>
    /// Runs stubs/cdn_server.py on a free port of 127.0.0.1 until disposed.
    /// </summary>
    public sealed class CdnServer : IDisposable
    {
        private readonly Process _process;

        public string SsoUrl { get; }

        public CdnServer(string newDir, string oldDir = null)
        {
            // FreePort binds port 0 to learn a free port number and releases it at once, so the
            // script can bind it.
            int port = FreePort();
            this.SsoUrl = $"http://127.0.0.1:{port}/sso";
            var script = Path.Combine(RepositoryRoot(), "stubs", "cdn_server.py");
            this._process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {port} \"{newDir}\" {(null == oldDir ? string.Empty : $"\"{oldDir}\"")}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            var line = this._process.StandardOutput.ReadLine();
            if (null == line || !line.StartsWith("serving"))
            {
                throw new InvalidOperationException($"cdn_server.py did not start: {line}");
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string RepositoryRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the folder of the test binaries; if no parent holds the script, folder
            // becomes null and the loop throws NullReferenceException.
            while (!File.Exists(Path.Combine(folder.FullName, "stubs", "cdn_server.py")))
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }

        public void Dispose()
        {
            // SIGTERM, so that the server removes the folder it built.
            Process.Start("kill", this._process.Id.ToString()).WaitForExit();
            // Waits for the server itself to end, not only for the kill command.
            this._process.WaitForExit();
            this._process.Dispose();
        }
    }
}
