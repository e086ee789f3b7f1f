/*
 * Drives the built proxy through ProxyProcess, with the stubs/celestrak.py script listening as its
 * http_proxy, and checks three things: what the proxy asks upstream, what it answers, and what it
 * writes under the cache folder. Each test builds its own ProxyProcess, so every case gets a fresh
 * working folder, config home and ports. The using declaration kills both processes and deletes
 * both folders when the test ends. StubLog holds the request lines the stub script prints, which
 * is how the tests see the exact upstream URL and status. Cache files such as group_<name>.txt and
 * catnr_<number>.txt are read straight from disk.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace SatDumpTLEProxy.Tests
{
    /// <summary>The jobs that reach CelesTrak, here its stand-in stubs/celestrak.py.</summary>
    public class CelesTrakTests
    {
        /// <summary>
        /// Counts non-overlapping matches: splitting on part gives one more piece than there are
        /// matches, so "a-b-c" split on "-" gives 3 pieces and a count of 2.
        /// </summary>
        static int Count(string text, string part) => text.Split(part).Length - 1;

        [Fact]
        public void RewritesTheRequestFetchesItAndCachesIt()
        {
            using var proxy = new ProxyProcess(withStub: true);
            proxy.Start();

            // The .txt path is not fetched as is; as the weather check below shows, such a path
            // goes upstream as a gp.php GROUP query with FORMAT=tle.
            var active = proxy.Get("/NORAD/elements/active.txt");
            Assert.Equal(HttpStatusCode.OK, active.Status);
            Assert.Contains("ISS (ZARYA)", active.Body);
            // The list holds the default extras too, and each is appended once more, METEOR-M2 4
            // as well, though its TLE holds the digits 403 (designator 24039A).
            foreach (string name in new[] { "NOAA 15", "NOAA 18", "NOAA 19", "METEOR-M2 3", "METEOR-M2 4" })
                Assert.Equal(2, Count(active.Body, name));
            // The cached copy is the upstream list alone: NOAA 15 appears once here but twice in
            // the answer, so the extras are appended when answering, not stored in
            // group_active.txt.
            string cached = File.ReadAllText(Path.Combine(proxy.CacheDir, "group_active.txt"));
            Assert.Equal(1, Count(cached, "NOAA 15"));
            Assert.Contains("ISS (ZARYA)", cached);

            var weather = proxy.Get("/NORAD/elements/weather.txt");
            Assert.Contains("METOP-B", weather.Body);
            Assert.DoesNotContain("ISS", weather.Body);
            // The name weather maps to the group weather-all, both in the upstream query and in
            // the cache file name.
            Assert.Contains("GET /NORAD/elements/gp.php?GROUP=weather-all&FORMAT=tle HTTP", proxy.StubLog);
            Assert.True(File.Exists(Path.Combine(proxy.CacheDir, "group_weather-all.txt")));

            // A catalog-number query gains &FORMAT=tle upstream, and the answer is cached
            // unchanged under catnr_25544.txt.
            var iss = proxy.Get("/NORAD/elements/gp.php?CATNR=25544");
            Assert.StartsWith("ISS (ZARYA)", iss.Body);
            Assert.Contains("GET /NORAD/elements/gp.php?CATNR=25544&FORMAT=tle HTTP", proxy.StubLog);
            Assert.Equal(iss.Body, File.ReadAllText(Path.Combine(proxy.CacheDir, "catnr_25544.txt")));
        }

        [Fact]
        public void AnAbsoluteUrlSentToTheProxyIsAnsweredLikeTheDirectRequest()
        {
            using var proxy = new ProxyProcess(withStub: true);
            proxy.Start();
            // The proxy receives the full URL with the plain-http host, as a client does when
            // talking to a proxy, and the body must equal the one for the bare path.
            var forwarded = proxy.GetThroughProxy("http://www.celestrak.org/NORAD/elements/active.txt");
            Assert.Equal(HttpStatusCode.OK, forwarded.Status);
            Assert.Contains("ISS (ZARYA)", forwarded.Body);
            Assert.Equal(forwarded.Body, proxy.Get("/NORAD/elements/active.txt").Body);
        }

        [Fact]
        public void ASecondRequestWithin115MinutesIsAnsweredFromCache()
        {
            using var proxy = new ProxyProcess(withStub: true);
            proxy.Start();
            var first = proxy.Get("/NORAD/elements/gp.php?CATNR=25544");
            var second = proxy.Get("/NORAD/elements/gp.php?CATNR=25544");
            Assert.Equal(HttpStatusCode.OK, second.Status);
            Assert.Equal(first.Body, second.Body);
            // The stub script logs every request it gets, so a single CATNR=25544 line proves the
            // second answer came from catnr_25544.txt.
            Assert.Equal(1, Count(proxy.StubLog, "CATNR=25544"));
        }

        [Fact]
        public void ARefusalIsAnsweredFromAnyCachedCopyElseWithError500()
        {
            using var proxy = new ProxyProcess(withStub: true);
            proxy.Start();
            string issFile = Path.Combine(proxy.CacheDir, "catnr_25544.txt");
            var fresh = proxy.Get("/NORAD/elements/gp.php?CATNR=25544");
            // Backdating the cache file by 116 minutes puts it past the 115-minute window, so the
            // proxy goes upstream again. The stub script is expected to refuse that repeat with
            // 403, and the stale file must still be served with 200.
            File.SetLastWriteTime(issFile, DateTime.Now.AddMinutes(-116));
            var refused = proxy.Get("/NORAD/elements/gp.php?CATNR=25544");
            Assert.Contains("CATNR=25544&FORMAT=tle HTTP/1.1\" 403", proxy.StubLog);
            Assert.Equal(HttpStatusCode.OK, refused.Status);
            Assert.Equal(fresh.Body, refused.Body);

            // For the active list, SatDump's own file is the last fallback.
            proxy.Get("/NORAD/elements/active.txt");
            File.Delete(Path.Combine(proxy.CacheDir, "group_active.txt"));
            Directory.CreateDirectory(Path.Combine(proxy.Home, "satdump"));
            File.WriteAllText(Path.Combine(proxy.Home, "satdump", "satdump_tles.txt"), "SATDUMP OWN LIST\n");
            Assert.StartsWith("SATDUMP OWN LIST", proxy.Get("/NORAD/elements/active.txt").Body);

            // With catnr_25544.txt deleted and upstream refusing, nothing is left to serve, so the
            // proxy answers with its own 500 body.
            File.Delete(issFile);
            var nothingCached = proxy.Get("/NORAD/elements/gp.php?CATNR=25544");
            Assert.Equal(HttpStatusCode.InternalServerError, nothingCached.Status);
            Assert.StartsWith("Proxy Error: ", nothingCached.Body);
        }

        [Fact]
        public void ConfigExtrasReplaceTheDefaultsAndAnUnknownNumberAddsNothing()
        {
            using var proxy = new ProxyProcess(withStub: true);
            // config.json is read from the working folder, so it is written before Start. The list
            // 25544, 99999 replaces the defaults: NOAA 15 appears once (upstream list only) and
            // the ISS twice.
            File.WriteAllText(Path.Combine(proxy.Dir, "config.json"), "{ \"extra_satellites\": [25544, 99999] }");
            proxy.Start();
            var active = proxy.Get("/NORAD/elements/active.txt");
            Assert.Equal(2, Count(active.Body, "ISS (ZARYA)"));
            Assert.Equal(1, Count(active.Body, "NOAA 15"));
            // 99999 is still requested upstream, but the check for the stub script's not-found
            // text shows that such a reply is not appended.
            Assert.Contains("CATNR=99999&FORMAT=tle", proxy.StubLog);
            Assert.DoesNotContain("No GP data found", active.Body);
        }

        [Fact]
        public void ActiveRequestsAreAnsweredFromTheRedirectOfTheArgumentOrOfConfig()
        {
            using var fromArgument = new ProxyProcess(withStub: true);
            // The /redirect: argument, quoted whole by StartWith, makes active requests answer
            // from the given GROUP=science URL; the result must lack the ISS, which the active
            // list holds.
            fromArgument.Start("/redirect:https://celestrak.org/NORAD/elements/gp.php?GROUP=science&FORMAT=tle");
            var science = fromArgument.Get("/NORAD/elements/active.txt").Body;
            Assert.Contains("HUBBLE SPACE TELESCOPE", science);
            Assert.DoesNotContain("ISS", science);

            using var fromConfig = new ProxyProcess(withStub: true);
            File.WriteAllText(Path.Combine(fromConfig.Dir, "config.json"),
                "{ \"redirect_url\": \"https://celestrak.org/NORAD/elements/gp.php?GROUP=noaa&FORMAT=tle\" }");
            fromConfig.Start();
            // The redirect_url key in config.json has the same effect, and gp.php?GROUP=active
            // counts as an active request just like active.txt.
            var noaa = fromConfig.Get("/NORAD/elements/gp.php?GROUP=active").Body;
            Assert.Contains("NOAA 19", noaa);
            Assert.DoesNotContain("ISS", noaa);
        }

        [Fact]
        public void LaunchStartsSatDumpWithThisProxyElseWarns()
        {
            using var proxy = new ProxyProcess(withStub: true);
            // Mono reads the Windows path once as one file name, once with slashes.
            string standIn = Path.Combine(ProxyProcess.RepoDir, "stubs", "satdump-ui");
            // This first link is a single file in Dir whose name holds backslashes and a colon;
            // the second link sits under a real C:/Program Files/SatDump/bin folder tree. Both
            // point at stubs/satdump-ui.
            File.CreateSymbolicLink(Path.Combine(proxy.Dir, @"C:\Program Files\SatDump\bin\satdump-ui.exe"), standIn);
            Directory.CreateDirectory(Path.Combine(proxy.Dir, "C:/Program Files/SatDump/bin"));
            File.CreateSymbolicLink(Path.Combine(proxy.Dir, "C:/Program Files/SatDump/bin/satdump-ui.exe"), standIn);
            proxy.Start("/launch");
            string self = "http://127.0.0.1:" + proxy.Port;
            // The launched program prints the proxy address it was given and the HTTP_PROXY it
            // inherited, both expected to be this proxy's own address, followed by a byte count.
            Assert.True(proxy.WaitFor($"[satdump-ui stand-in] proxy {self} (HTTP_PROXY {self}): "), proxy.Output);
            Assert.Contains("[RICHIESTA] GET http://www.celestrak.org/NORAD/elements/gp.php?GROUP=active => ", proxy.Output);
            // The byte count the launched program reports must match the one in the proxy's own
            // success line, tying both ends of the same request together.
            string bytes = Regex.Match(proxy.Output, @"\(HTTP_PROXY .*\): (\d+) byte").Groups[1].Value;
            Assert.True(proxy.WaitFor($"[OK] Risposta inviata con successo ({bytes} byte)"), proxy.Output);

            // Without withStub nothing is linked into Dir, so /launch only logs a warning naming
            // the expected folder.
            using var missing = new ProxyProcess();
            missing.Start("/launch");
            Assert.True(missing.WaitFor(@"[WARN] File satdump-ui.exe non trovato in C:\Program Files\SatDump\bin\"), missing.Output);
        }
    }
}
