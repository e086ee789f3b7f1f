/*
 * Runs the proxy with no upstream reachable and checks what it does on its own: its banner and
 * address, the port taken from config.json or /port:, seeding the cache from satdump_tles.txt, and
 * the c and q keys. Files placed in Dir, Home or CacheDir before Start are what the proxy finds at
 * startup.
 */
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace SatDumpTLEProxy.Tests
{
    /// <summary>The jobs that need no upstream: start, settings, seed and keys.</summary>
    public class StartTests
    {
        [Fact]
        public void StartsOnBothHostNamesAndEndsWhenThePortIsTaken()
        {
            using var proxy = new ProxyProcess();
            proxy.Start();
            Assert.Contains("SatDump 1.2.3 - TLE Proxy & Smart Redirector", proxy.Output);
            Assert.Contains($"[INFO] Proxy attivo su: http://127.0.0.1:{proxy.Port}/", proxy.Output);
            // No upstream here: an answer of the program itself, on either host name.
            Assert.StartsWith("Proxy Error: ", proxy.Get("/NORAD/elements/active.txt").Body);
            Assert.StartsWith("Proxy Error: ", proxy.Get("/NORAD/elements/active.txt", host: "localhost").Body);

            // A second proxy on a taken port must print the error, then exit after a key press
            // within 15 seconds.
            using var second = new ProxyProcess();
            second.StartWith("/port:" + proxy.Port);
            Assert.Contains($"[ERRORE] Impossibile avviare il server sulla porta {proxy.Port}", second.Output);
            second.Press("x");
            Assert.True(second.WaitForExit());
        }

        [Fact]
        public void ConfigPortIsUsedAndThePortArgumentWins()
        {
            int configPort = ProxyProcess.FreePort();
            using var fromConfig = new ProxyProcess();
            File.WriteAllText(Path.Combine(fromConfig.Dir, "config.json"), $"{{ \"port\": {configPort} }}");
            // StartWith with no arguments skips /port:, leaving the config.json port as the only
            // one; any answer on it, here 500, shows the proxy listens there.
            fromConfig.StartWith();
            Assert.Equal(HttpStatusCode.InternalServerError, fromConfig.Get("/", configPort).Status);

            using var fromArgument = new ProxyProcess();
            File.WriteAllText(Path.Combine(fromArgument.Dir, "config.json"), $"{{ \"port\": {configPort} }}");
            // Start adds /port:Port, which must take precedence over the config value.
            fromArgument.Start();
            Assert.Contains($"[INFO] Proxy attivo su: http://127.0.0.1:{fromArgument.Port}/", fromArgument.Output);
            Assert.Equal(HttpStatusCode.InternalServerError, fromArgument.Get("/").Status);
        }

        /// <summary>
        /// The two sizes sit on either side of the limit: 100001 bytes is copied to
        /// group_active.txt, exactly 100000 is not.
        /// </summary>
        [Theory]
        [InlineData(100001, true)]
        [InlineData(100000, false)]
        public void SeedCopiesOnlyASatdumpTleFileOverHundredThousandBytes(int size, bool copied)
        {
            using var proxy = new ProxyProcess();
            Directory.CreateDirectory(Path.Combine(proxy.Home, "satdump"));
            File.WriteAllText(Path.Combine(proxy.Home, "satdump", "satdump_tles.txt"), new string('x', size));
            proxy.Start();
            Assert.Equal(copied, File.Exists(Path.Combine(proxy.CacheDir, "group_active.txt")));
        }

        [Fact]
        public void KeyCClearsTheCacheTextFilesAndKeyQEnds()
        {
            using var proxy = new ProxyProcess();
            Directory.CreateDirectory(proxy.CacheDir);
            // Two .txt files and one .json: key c removes only the .txt ones, so the count is 2
            // and notes.json stays.
            foreach (string name in new[] { "catnr_25338.txt", "group_noaa.txt", "notes.json" })
                File.WriteAllText(Path.Combine(proxy.CacheDir, name), "x");
            proxy.Start();

            proxy.Press("c");
            Assert.True(proxy.WaitFor("Cache svuotata con successo (2 file eliminati)"), proxy.Output);
            Assert.Equal(new[] { "notes.json" }, Directory.GetFiles(proxy.CacheDir).Select(Path.GetFileName));

            // After q the process must exit within 15 seconds and leave its closing line in the
            // output.
            proxy.Press("q");
            Assert.True(proxy.WaitForExit());
            Assert.True(proxy.WaitFor("[INFO] Proxy terminato."), proxy.Output);
        }
    }
}
