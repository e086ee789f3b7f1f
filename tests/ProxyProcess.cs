/*
 * Runs one copy of the proxy for a test and gives the test ways to talk to it. The constructor
 * copies SatDumpTLEProxy.exe into a fresh temp folder and, when asked, starts stubs/celestrak.py
 * and waits for its banner. Start or StartWith then launches the proxy under script so that it has
 * a terminal, and waits for its startup or error line. Both processes get the environment built by
 * Run, and their output lines collect in StringBuilders that tests poll through WaitFor, Output
 * and StubLog. Dispose kills both process trees and deletes the two temp folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SatDumpTLEProxy.Tests
{
    /// <summary>
    /// The built exe copied into a temp folder of its own and run under mono in a terminal
    /// (script), with XDG_CONFIG_HOME in a temp folder and, when asked, the CelesTrak stand-in as
    /// its http_proxy.
    /// </summary>
    sealed class ProxyProcess : IDisposable
    {
        /// <summary>
        /// Working folder of both processes: the proxy reads config.json and writes cache/ here, so
        /// tests place files in it before Start.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("proxy-").FullName;
        /// <summary>
        /// Passed to both processes as XDG_CONFIG_HOME, and to the stub script as an argument.
        /// </summary>
        public readonly string Home = Directory.CreateTempSubdirectory("home-").FullName;
        public readonly int Port = FreePort();
        public string CacheDir => Path.Combine(Dir, "cache");
        /// <summary>
        /// Each sink is locked on itself, because the output callbacks run on other threads while
        /// tests read it.
        /// </summary>
        readonly StringBuilder output = new StringBuilder(), stubOutput = new StringBuilder();
        Process process, stub;
        /// <summary>
        /// Always set, even without the stub script; then nothing listens on it, and http_proxy
        /// points at a closed port.
        /// </summary>
        readonly int stubPort = FreePort();

        public ProxyProcess(bool withStub = false)
        {
            // The exe is copied so that each run has its own folder for config.json and cache.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "SatDumpTLEProxy.exe"), Path.Combine(Dir, "SatDumpTLEProxy.exe"));
            if (!withStub) return;
            // The stub script gets its port and Home as arguments; the test fails here if its
            // banner does not show within 30 seconds.
            stub = Run("python3", stubOutput, Path.Combine(RepoDir, "stubs", "celestrak.py"), stubPort.ToString(), Home);
            Assert.True(WaitFor(stubOutput, "CelesTrak stand-in on"), "no stand-in: " + StubLog);
        }

        public static string RepoDir
        {
            get
            {
                string dir = AppContext.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public string Output { get { lock (output) return output.ToString(); } }
        public string StubLog { get { lock (stubOutput) return stubOutput.ToString(); } }

        /// <summary>Starts the program with /port:Port before the given arguments.</summary>
        public void Start(params string[] args) => StartWith(new[] { "/port:" + Port }.Concat(args).ToArray());

        public void StartWith(params string[] args)
        {
            // Each argument is wrapped in single quotes for the shell that script runs, so URLs
            // with & and ? pass whole; arguments must not hold a single quote themselves.
            string command = "mono SatDumpTLEProxy.exe " + string.Join(" ", args.Select(a => "'" + a + "'"));
            // script -qfec runs the command on a pseudo-terminal, flushes output at once and
            // returns the command's exit code; /dev/null takes its own typescript.
            process = Run("script", output, "-qfec", command, "/dev/null");
            // Either line ends the wait, so a failed start returns here and tests check the error
            // text themselves.
            Assert.True(WaitFor(output, "[INFO] Proxy attivo su", "[ERRORE]"), "no start: " + Output);
        }

        Process Run(string file, StringBuilder sink, params string[] args)
        {
            var psi = new ProcessStartInfo(file) { WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string a in args) psi.ArgumentList.Add(a);
            psi.Environment["XDG_CONFIG_HOME"] = Home;
            // A closed port when there is no stand-in, so that upstream fails at once.
            psi.Environment["http_proxy"] = "http://127.0.0.1:" + stubPort;
            // Proxy variables inherited from the test runner are removed, so only the lowercase
            // http_proxy set above applies.
            foreach (string name in new[] { "HTTP_PROXY", "https_proxy", "HTTPS_PROXY", "no_proxy", "NO_PROXY" })
                psi.Environment.Remove(name);
            var p = Process.Start(psi);
            // A null Data marks the end of a stream and is skipped; stdout and stderr share one
            // sink in arrival order.
            DataReceivedEventHandler append = (s, e) => { if (e.Data != null) lock (sink) sink.AppendLine(e.Data); };
            p.OutputDataReceived += append;
            p.ErrorDataReceived += append;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        public bool WaitFor(string text) => WaitFor(output, text);

        static bool WaitFor(StringBuilder sink, params string[] texts)
        {
            // Polls every 100 ms for up to 30 seconds and returns true as soon as any of the texts
            // appears anywhere in the sink.
            for (var until = DateTime.Now.AddSeconds(30); DateTime.Now < until; Thread.Sleep(100))
                lock (sink) if (texts.Any(sink.ToString().Contains)) return true;
            return false;
        }

        /// <summary>Types keys in the program's terminal.</summary>
        public void Press(string keys)
        {
            // Goes to script's stdin, which reaches the proxy's terminal as typed keys.
            process.StandardInput.Write(keys);
            process.StandardInput.Flush();
        }

        /// <summary>
        /// Waits at most 15 seconds; false means the proxy is still running.
        /// </summary>
        public bool WaitForExit() => process.WaitForExit(15000);

        /// <summary>GET of a path on the program.</summary>
        public (HttpStatusCode Status, string Body) Get(string path, int port = 0, string host = "127.0.0.1") =>
            Send($"http://{host}:{(port == 0 ? Port : port)}{path}", new HttpClientHandler { UseProxy = false });

        /// <summary>GET of an absolute URL with the program as the HTTP proxy.</summary>
        public (HttpStatusCode Status, string Body) GetThroughProxy(string url) =>
            Send(url, new HttpClientHandler { Proxy = new WebProxy("http://127.0.0.1:" + Port) });

        /// <summary>
        /// Blocks on .Result. A non-success status such as 500 is returned rather than thrown, so
        /// tests can assert on it.
        /// </summary>
        static (HttpStatusCode Status, string Body) Send(string url, HttpClientHandler handler)
        {
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
            var response = client.GetAsync(url).Result;
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port, which is read back and released for the proxy
            // or stub script to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole tree, so the mono child under script and anything it
            // launched end too.
            foreach (var p in new[] { process, stub })
                if (p != null && !p.HasExited) p.Kill(true);
            Directory.Delete(Dir, true);
            Directory.Delete(Home, true);
        }
    }
}
