/*
 * Runs the vendor server Python script as a child process, on either the fixed ProxyPort or a
 * fresh port, and blocks until it answers. Dispose kills the process. The static constructor runs
 * once per process before any instance exists: it points http_proxy at ProxyPort, sets the CA file
 * variable and clears the shared log. Tests wrap instances in using blocks, so each server is gone
 * before the next one claims the same port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RENBEVIA.Tests
{
    /// <summary>
    /// Runs stubs/vendor_servers.py for a test. Mono reads http_proxy once, so the stand-in that
    /// plays the requests without a proxy is always started on ProxyPort, which this class names
    /// in http_proxy before any request is made.
    /// </summary>
    internal sealed class VendorServers : IDisposable
    {
        /// <summary>
        /// Found by walking up from the base directory.
        /// </summary>
        public static readonly string Stubs = FindStubs();
        /// <summary>
        /// Chosen once per process because http_proxy is read only once.
        /// </summary>
        public static readonly int ProxyPort = FreePort();
        /// <summary>
        /// Shared by every instance, and tests read it to check which paths were requested.
        /// </summary>
        public static readonly string Log = Path.Combine(Path.GetTempPath(), "RENBEVIA_Tests_vendor.log");
        public readonly int Port;
        private readonly Process process;

        static VendorServers()
        {
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + ProxyPort);
            // Points the signature check at the CA file in lib.
            Environment.SetEnvironmentVariable("RENBEVIA_WINTRUST_CAFILE", Path.Combine(Stubs, "lib", "ca.pem"));
            File.Delete(Log);
        }

        public static VendorServers AsProxy(params string[] options)
        {
            return new VendorServers(ProxyPort, options);
        }

        public static VendorServers AsHost(params string[] options)
        {
            return new VendorServers(FreePort(), options);
        }

        /// <summary>
        /// A port nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            // Port 0 lets the operating system pick a free port, which is read before the listener
            // closes.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A file holding the settings text the sync answers with.
        /// </summary>
        public static string SyncFile(string text)
        {
            // Every call overwrites the same file.
            string path = Path.Combine(Path.GetTempPath(), "RENBEVIA_Tests_sync.txt");
            File.WriteAllText(path, text);
            return path;
        }

        private VendorServers(int port, string[] options)
        {
            Port = port;
            // Options are joined with single spaces and no quoting, so each option must not
            // contain spaces.
            string arguments = string.Format("\"{0}\" {1} --cert \"{2}\" --key \"{3}\" --log \"{4}\" {5}", Path.Combine(Stubs, "vendor_servers.py"), port,
                Path.Combine(Stubs, "lib", "server.pem"), Path.Combine(Stubs, "lib", "server.key"), Log, string.Join(" ", options));
            process = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false });

            // Waits until it answers, through the same request code the agent uses.
            for (int i = 0; ; i++)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/ready");
                    // With no proxy, the readiness check goes straight to the port and ignores
                    // http_proxy.
                    request.Proxy = null;
                    request.GetResponse().Close();
                }
                catch (WebException e) when (e.Status != WebExceptionStatus.ProtocolError && i < 100)
                {
                    Thread.Sleep(50);
                    continue;
                }
                catch (WebException)
                {
                }
                break;
            }
        }

        public void Dispose()
        {
            // Waiting for exit means the port is released before the next server starts.
            process.Kill();
            process.WaitForExit();
        }

        private static string FindStubs()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // If the root is reached without finding the script, dir becomes null and Path.Combine
            // throws.
            while (!File.Exists(Path.Combine(dir, "stubs", "vendor_servers.py")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return Path.Combine(dir, "stubs");
        }
    }
}
