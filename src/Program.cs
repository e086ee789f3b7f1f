/*
 * Runs a local HTTP server that sits between a TLE client and CelesTrak. Each request is rewritten
 * to a CelesTrak gp.php URL, or to a configured redirect URL for the active group. It is then
 * served from a file cache while the cached copy is under 115 minutes old, and otherwise
 * downloaded and saved. Startup seeds the cache from satdump's saved TLE file, reads config.json
 * and then command-line switches, so switches win over the file. A background thread accepts
 * connections and hands each to the thread pool, while the main thread polls the keyboard to clear
 * the cache or quit. Active-group responses get extra catalog numbers appended, and failed or
 * not-updated downloads fall back to stored files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;

namespace SatDumpTLEProxy
{
    class Program
    {
        /// <summary>
        /// Default listen port. LoadConfig and then a /port: switch may replace it, and
        /// LaunchSatDump builds the child's proxy variables from the final value.
        /// </summary>
        private static int port = 8080;
        /// <summary>
        /// Cache folder beside the executable. File names inside it come from GetCacheKey, and
        /// ClearCache deletes every .txt file here.
        /// </summary>
        private static string cacheDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache");
        /// <summary>
        /// Empty means no redirect. When set, ResolveTargetUrl returns it unchanged for
        /// active-group requests instead of a CelesTrak URL.
        /// </summary>
        private static string customRedirectUrl = "";
        /// <summary>
        /// Catalog numbers fetched one at a time and appended to active-group responses. An
        /// extra_satellites entry in config.json replaces this list rather than adding to it.
        /// </summary>
        private static List<int> extraSatellites = new List<int> { 25338, 28654, 33591, 57166, 59051 };
        /// <summary>
        /// Started in Main, read by ListenLoop on another thread, and stopped by Main once the
        /// keyboard loop ends.
        /// </summary>
        private static HttpListener listener;
        /// <summary>
        /// Cleared only by the Q key. The keyboard loop exits on it, and ListenLoop uses it to tell
        /// a shutdown apart from a single failed GetContext.
        /// </summary>
        private static bool running = true;

        /// <summary>
        /// Order matters here: the cache directory must exist before seeding copies into it, and
        /// LoadConfig runs before the argument loop so that /port: and /redirect: override
        /// config.json.
        /// </summary>
        static void Main(string[] args)
        {
            Console.Title = "SatDump TLE Proxy & Redirector v1.0";
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("===============================================================");
            Console.WriteLine("         SatDump 1.2.3 - TLE Proxy & Smart Redirector          ");
            Console.WriteLine("===============================================================");
            Console.ResetColor();

            // Forza TLS 1.2 per HTTPS
            try
            {
                // Sets the process-wide protocol list that HttpWebRequest in FetchUpstream uses.
                // An exception here is ignored and the defaults stay.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
            }
            catch { }

            if (!Directory.Exists(cacheDir))
                Directory.CreateDirectory(cacheDir);

            SeedCacheFromExistingSatdump();
            LoadConfig();

            bool launchSatDump = false;
            foreach (string arg in args)
            {
                // "/port:" is 6 characters, so Substring(6) is the number: "/port:9000" gives
                // 9000. A non-numeric value leaves the port unchanged.
                if (arg.StartsWith("/port:", StringComparison.OrdinalIgnoreCase))
                {
                    int p;
                    if (int.TryParse(arg.Substring(6), out p)) port = p;
                }
                else if (arg.Equals("/launch", StringComparison.OrdinalIgnoreCase))
                {
                    launchSatDump = true;
                }
                else if (arg.StartsWith("/redirect:", StringComparison.OrdinalIgnoreCase))
                {
                    // "/redirect:" is 10 characters, and the trimmed rest becomes the redirect. A
                    // bare "/redirect:" sets it empty, which turns off a redirect taken from
                    // config.json, because later checks use IsNullOrEmpty.
                    customRedirectUrl = arg.Substring(10).Trim();
                }
            }

            try
            {
                listener = new HttpListener();
                // HttpListener matches on the Host header. The wildcard takes 127.0.0.1, localhost
                // and the absolute URLs (Host www.celestrak.org) of clients that use it as http_proxy.
                listener.Prefixes.Add($"http://*:{port}/");
                // Start throws if the prefix cannot be registered or the port is taken; the catch
                // reports this and returns from Main.
                listener.Start();
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"[ERRORE] Impossibile avviare il server sulla porta {port}: {ex.Message}");
                Console.ResetColor();
                Console.WriteLine("\nPremi un tasto per uscire...");
                // ReadKey throws when console input is redirected, so it is wrapped to let Main
                // still return.
                try { Console.ReadKey(); } catch { }
                return;
            }

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine($"[INFO] Proxy attivo su: http://127.0.0.1:{port}/");
            Console.ResetColor();
            Console.WriteLine(" - Intercetta richieste SatDump a CelesTrak");
            Console.WriteLine(" - Corregge URL 'www.celestrak.org' e aggiunge '&FORMAT=tle'");
            Console.WriteLine(" - Gestisce la cache anti-403 per evitare il blocco ogni 2 ore");
            if (!string.IsNullOrEmpty(customRedirectUrl))
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine(" - Reindirizzamento attivo verso: " + customRedirectUrl);
                Console.ResetColor();
            }
            Console.WriteLine("---------------------------------------------------------------");
            Console.WriteLine("Tasti rapidi: [C] Svuota cache | [Q] Chiudi proxy");
            Console.WriteLine("---------------------------------------------------------------\n");

            // Marked background so a GetContext blocked inside ListenLoop does not keep the
            // process alive after Main returns.
            Thread listenThread = new Thread(ListenLoop);
            listenThread.IsBackground = true;
            listenThread.Start();

            if (launchSatDump)
            {
                // Called only after the listener has started, so the child's first requests can
                // already reach the proxy.
                LaunchSatDump();
            }

            // Loop tastiera
            while (running)
            {
                try
                {
                    // Polling KeyAvailable with a 200 ms sleep keeps this loop from blocking on
                    // input. Without a console, KeyAvailable throws InvalidOperationException,
                    // which is caught so the loop keeps sleeping.
                    if (Console.KeyAvailable)
                    {
                        ConsoleKeyInfo key = Console.ReadKey(true);
                        if (key.Key == ConsoleKey.Q)
                        {
                            running = false;
                            break;
                        }
                        if (key.Key == ConsoleKey.C)
                        {
                            ClearCache();
                        }
                    }
                }
                catch (InvalidOperationException) { }
                Thread.Sleep(200);
            }

            // Stopping the listener makes the blocked GetContext in ListenLoop throw; because
            // running is already false there, that loop breaks.
            try { listener.Stop(); } catch { }
            Console.WriteLine("[INFO] Proxy terminato.");
        }

        /// <summary>
        /// Reads config.json with regular expressions, not a JSON parser. Only the three keys below
        /// are seen, key names match case-insensitively, and a key that is absent or does not match
        /// keeps the current value. Any read error is only logged.
        /// </summary>
        private static void LoadConfig()
        {
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
            if (File.Exists(configPath))
            {
                try
                {
                    string json = File.ReadAllText(configPath);
                    // Requires an unquoted number, so "port": 9000 is read but "port": "9000" is
                    // not.
                    Match mPort = Regex.Match(json, "\"port\"\\s*:\\s*(\\d+)", RegexOptions.IgnoreCase);
                    if (mPort.Success)
                    {
                        int p;
                        if (int.TryParse(mPort.Groups[1].Value, out p)) port = p;
                    }

                    // The value ends at the first double quote. An empty or blank value leaves
                    // customRedirectUrl as it was.
                    Match mRedirect = Regex.Match(json, "\"redirect_url\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);
                    if (mRedirect.Success && !string.IsNullOrEmpty(mRedirect.Groups[1].Value.Trim()))
                    {
                        customRedirectUrl = mRedirect.Groups[1].Value.Trim();
                    }

                    // Captures everything up to the first ']'. "[25338, 28654]" yields two
                    // entries. An empty "[]" does not match and keeps the defaults, but once the
                    // key matches the defaults are cleared even if no item parses.
                    Match mExtra = Regex.Match(json, "\"extra_satellites\"\\s*:\\s*\\[([^\\]]+)\\]", RegexOptions.IgnoreCase);
                    if (mExtra.Success)
                    {
                        extraSatellites.Clear();
                        string[] items = mExtra.Groups[1].Value.Split(',');
                        foreach (string item in items)
                        {
                            int n;
                            if (int.TryParse(item.Trim(), out n)) extraSatellites.Add(n);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[WARN] Errore lettura config.json: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs only while group_active.txt is absent, so an existing cached active list is never
        /// overwritten. The copied file then serves as the active-group cache entry and as a
        /// fallback in GetFallbackData.
        /// </summary>
        private static void SeedCacheFromExistingSatdump()
        {
            string activeCachePath = Path.Combine(cacheDir, "group_active.txt");
            if (!File.Exists(activeCachePath))
            {
                // Prova a copiare i TLE già scaricati da SatDump C:\Users\...\AppData\Roaming\satdump\satdump_tles.txt
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string existingTle = Path.Combine(appData, "satdump", "satdump_tles.txt");
                if (File.Exists(existingTle))
                {
                    try
                    {
                        FileInfo fi = new FileInfo(existingTle);
                        // Files of 100000 bytes or less are skipped. Any copy error is swallowed
                        // and the cache simply starts empty.
                        if (fi.Length > 100000) // Solo se è sostanzioso
                        {
                            File.Copy(existingTle, activeCachePath, true);
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            Console.WriteLine($"[CACHE] Inizializzata cache di base con {fi.Length / 1024} KB di TLE esistenti.");
                            Console.ResetColor();
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Removes every .txt in cacheDir, including the seeded group_active.txt and the
        /// extra-satellite files. After this, active-group fallback can only reach satdump's own
        /// file. The printed count is the number of files found.
        /// </summary>
        private static void ClearCache()
        {
            try
            {
                string[] files = Directory.GetFiles(cacheDir, "*.txt");
                foreach (string f in files)
                {
                    File.Delete(f);
                }
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("\n[CACHE] Cache svuotata con successo ({0} file eliminati).\n", files.Length);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERRORE] Impossibile svuotare la cache: " + ex.Message);
            }
        }

        private static void LaunchSatDump()
        {
            // Fixed install location; if the file is missing, only a warning is printed and the
            // proxy keeps running.
            string exePath = @"C:\Program Files\SatDump\bin\satdump-ui.exe";
            if (!File.Exists(exePath))
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("[WARN] File satdump-ui.exe non trovato in C:\\Program Files\\SatDump\\bin\\");
                Console.ResetColor();
                return;
            }

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exePath;
                psi.WorkingDirectory = Path.GetDirectoryName(exePath);
                // Inietta le variabili di ambiente del proxy solo per questo processo!
                psi.EnvironmentVariables["http_proxy"] = $"http://127.0.0.1:{port}";
                psi.EnvironmentVariables["HTTP_PROXY"] = $"http://127.0.0.1:{port}";
                psi.UseShellExecute = false;

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("[LAUNCH] Avvio di SatDump collegato al proxy...");
                Console.ResetColor();
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("[ERRORE] Avvio di SatDump fallito: " + ex.Message);
                Console.ResetColor();
            }
        }

        /// <summary>
        /// GetContext blocks until a request arrives, and each context goes to the thread pool so a
        /// slow upstream download does not hold up accepting the next one. Errors while running are
        /// swallowed and the loop retries. Once the listener stops, IsListening becomes false and
        /// the loop ends.
        /// </summary>
        private static void ListenLoop()
        {
            while (running && listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(ProcessRequest, context);
                }
                catch (Exception) 
                {
                    if (!running) break;
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread, one call per request. Every HTTP method is treated the same and
        /// any request body is ignored: resolve the target, pick a cache file, use the cache or
        /// download, merge extras for the active group, then write a 200.
        /// </summary>
        private static void ProcessRequest(object state)
        {
            HttpListenerContext context = (HttpListenerContext)state;
            HttpListenerRequest req = context.Request;
            HttpListenerResponse resp = context.Response;

            try
            {
                string targetUrl = ResolveTargetUrl(req);
                Log($"[RICHIESTA] {req.HttpMethod} {req.RawUrl} => {targetUrl}");

                string mimeType = "text/plain; charset=utf-8";
                // The key comes from the resolved URL, not the raw request. So a request for
                // active.txt and one for GROUP=active both map to group_active.txt.
                string cacheKey = GetCacheKey(targetUrl);
                string cacheFilePath = Path.Combine(cacheDir, cacheKey);

                bool usedCache = false;
                byte[] data = null;

                // Logica Cache (115 minuti) per evitare 403 Forbidden automatici da CelesTrak
                if (File.Exists(cacheFilePath))
                {
                    FileInfo fi = new FileInfo(cacheFilePath);
                    // Freshness is judged by the file's last-write time: a file written 114
                    // minutes ago is served, while one 115 or more minutes old is fetched again.
                    if ((DateTime.Now - fi.LastWriteTime).TotalMinutes < 115)
                    {
                        usedCache = true;
                        Log($"[CACHE HIT] Restituzione file locale ({(int)(DateTime.Now - fi.LastWriteTime).TotalMinutes} min fa)");
                    }
                }

                // On a miss, FetchUpstream may return stored data instead of a download, or throw
                // when it has none; a throw ends in the 500 response below. A cache hit keeps
                // mimeType as text/plain.
                if (usedCache)
                {
                    data = File.ReadAllBytes(cacheFilePath);
                }
                else
                {
                    // Download reale dall'upstream
                    data = FetchUpstream(targetUrl, cacheFilePath, out mimeType);
                }

                // Se la richiesta era per 'active', inietta anche i satelliti meteorologici extra
                if (targetUrl.IndexOf("GROUP=active", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    targetUrl.IndexOf("active.txt", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The test above looks at the resolved URL. When a redirect URL replaced the
                    // request, extras are appended only if that URL itself contains GROUP=active
                    // or active.txt.
                    StringBuilder extraBuilder = new StringBuilder();
                    foreach (int catnr in extraSatellites)
                    {
                        try
                        {
                            // Each extra has its own catnr_N.txt file, the same name GetCacheKey
                            // gives a client request for that catalog number, so both share one
                            // cached copy.
                            string extraUrl = $"https://celestrak.org/NORAD/elements/gp.php?CATNR={catnr}&FORMAT=tle";
                            string extraCachePath = Path.Combine(cacheDir, $"catnr_{catnr}.txt");

                            byte[] extraData;
                            // cache extra
                            if (File.Exists(extraCachePath) && (DateTime.Now - new FileInfo(extraCachePath).LastWriteTime).TotalMinutes < 115)
                            {
                                extraData = File.ReadAllBytes(extraCachePath);
                            }
                            else
                            {
                                // This throws only when the download fails and no stored copy
                                // exists. The catch below logs it and moves on to the next number,
                                // so one unavailable satellite does not fail the whole response.
                                extraData = FetchUpstream(extraUrl, extraCachePath, out _);
                            }

                            string extraTle = Encoding.UTF8.GetString(extraData).Trim();
                            // Bodies of 20 characters or fewer, the rate-limit notice and a
                            // "403 Forbidden" page are left out of the merge rather than appended
                            // as text.
                            if (extraTle.Length > 20 && !extraTle.Contains("GP data has not updated") && !extraTle.Contains("403 Forbidden"))
                            {
                                // The blank line keeps each appended block from running into the
                                // last line of the text before it.
                                extraBuilder.AppendLine();
                                extraBuilder.AppendLine(extraTle);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log($"[WARN] Impossibile recuperare satellite extra {catnr}: {ex.Message}");
                        }
                    }

                    if (extraBuilder.Length > 0)
                    {
                        // The merge happens only if at least one extra passed the filter. The base
                        // data is decoded and re-encoded as UTF-8, whatever content type upstream
                        // reported.
                        string baseStr = Encoding.UTF8.GetString(data);
                        string merged = baseStr + extraBuilder.ToString();
                        data = Encoding.UTF8.GetBytes(merged);
                        Log($"[EXTRAS] Iniettati {extraSatellites.Count} satelliti meteorologici chiave (es. NOAA-15/18/19, Meteor-M2-3/4).");
                    }
                }

                // Invia la risposta al client SatDump
                resp.StatusCode = 200;
                // On a miss this is the upstream Content-Type; on a cache hit it is text/plain.
                resp.ContentType = mimeType;
                // ContentLength64 is set before anything is written to OutputStream, as
                // HttpListenerResponse requires.
                resp.ContentLength64 = data.Length;
                resp.OutputStream.Write(data, 0, data.Length);
                resp.Close();

                Log($"[OK] Risposta inviata con successo ({data.Length} byte)");
            }
            catch (Exception ex)
            {
                Log($"[ERRORE] {ex.Message}");
                try
                {
                    // Setting the status or writing the body can throw again, for instance if part
                    // of the response already went out or the client left. The surrounding catch
                    // swallows that.
                    resp.StatusCode = 500;
                    byte[] errBytes = Encoding.UTF8.GetBytes("Proxy Error: " + ex.Message);
                    resp.OutputStream.Write(errBytes, 0, errBytes.Length);
                    resp.Close();
                }
                catch { }
            }
        }

        private static string ResolveTargetUrl(HttpListenerRequest req)
        {
            string url = req.RawUrl;

            // Se è un proxy non-tunneling, RawUrl contiene http://...
            string path = url;
            // A client using this as an HTTP proxy sends an absolute URL, so only its path and
            // query are kept. A direct request already has RawUrl as a path.
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Uri u = new Uri(url);
                    path = u.PathAndQuery;
                }
                catch { }
            }

            // 1. Se la richiesta è 'active.txt' o GROUP=active e c'è un REDIRECT personalizzato:
            if (!string.IsNullOrEmpty(customRedirectUrl) && 
               (path.Contains("GROUP=active") || path.EndsWith("active.txt", StringComparison.OrdinalIgnoreCase)))
            {
                // Returned exactly as configured, with no FORMAT handling. The GROUP=active test
                // is case-sensitive, while the active.txt suffix test ignores case.
                return customRedirectUrl;
            }

            // 2. Fallback per CelesTrak
            // Converte active.txt in group=active
            if (path.IndexOf("/NORAD/elements/active.txt", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The replacement already carries FORMAT=tle, so the checks below add nothing. Any
                // query string on the original request is dropped.
                path = "/NORAD/elements/gp.php?GROUP=active&FORMAT=tle";
            }
            else if (path.IndexOf("/NORAD/elements/weather.txt", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                path = "/NORAD/elements/gp.php?GROUP=weather-all&FORMAT=tle";
            }

            // Assicura l'aggiunta di FORMAT=tle se non presente nelle richieste CATNR/GROUP
            if (path.IndexOf("CATNR=", StringComparison.OrdinalIgnoreCase) >= 0 && path.IndexOf("FORMAT=", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // Only one of the two blocks can append, because after the first adds FORMAT= the
                // second finds it. "?GROUP=noaa" becomes "?GROUP=noaa&FORMAT=tle".
                if (path.Contains("?")) path += "&FORMAT=tle";
                else path += "?FORMAT=tle";
            }
            if (path.IndexOf("GROUP=", StringComparison.OrdinalIgnoreCase) >= 0 && path.IndexOf("FORMAT=", StringComparison.OrdinalIgnoreCase) < 0)
            {
                if (path.Contains("?")) path += "&FORMAT=tle";
                else path += "?FORMAT=tle";
            }

            return "https://celestrak.org" + path;
        }

        private static string GetCacheKey(string url)
        {
            try
            {
                // Estrae il parametro CATNR o GROUP per la chiave cache
                Match matchCatnr = Regex.Match(url, @"CATNR=(\d+)", RegexOptions.IgnoreCase);
                if (matchCatnr.Success) return "catnr_" + matchCatnr.Groups[1].Value + ".txt";

                Match matchGroup = Regex.Match(url, @"GROUP=([a-zA-Z0-9_-]+)", RegexOptions.IgnoreCase);
                if (matchGroup.Success) return "group_" + matchGroup.Groups[1].Value.ToLower() + ".txt";

                if (url.IndexOf("active.txt", StringComparison.OrdinalIgnoreCase) >= 0) return "group_active.txt";

                // Fallback generico
                Uri uri = new Uri(url);
                string query = uri.Query.TrimStart('?');
                string pathClean = uri.AbsolutePath.Trim('/').Replace('/', '_');
                string key = pathClean + "_" + query;
                key = Regex.Replace(key, @"[^a-zA-Z0-9_-]", "_");
                // Keys are cut to 80 characters before ".txt", so URLs whose keys agree in their
                // first 80 characters use the same file.
                if (key.Length > 80) key = key.Substring(0, 80);
                return key + ".txt";
            }
            catch
            {
                // Reached when the URL cannot be parsed as a Uri; the name is then built from the
                // string's hash code.
                return "tle_" + Math.Abs(url.GetHashCode()) + ".txt";
            }
        }

        /// <summary>
        /// Timeout limits the wait for the response to 15 s, and ReadWriteTimeout limits each read
        /// to 30 s. The whole body is buffered in memory. GetResponse throws WebException for
        /// non-success status codes such as 403, and that path goes to the catch below.
        /// </summary>
        private static byte[] FetchUpstream(string url, string cacheFilePath, out string contentType)
        {
            contentType = "text/plain; charset=utf-8";
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.UserAgent = "SatDump/1.2.3";
                request.Timeout = 15000;
                request.ReadWriteTimeout = 30000;
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (!string.IsNullOrEmpty(response.ContentType))
                        contentType = response.ContentType;

                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            byte[] buf = new byte[8192];
                            int bytesRead;
                            while ((bytesRead = stream.Read(buf, 0, buf.Length)) > 0)
                            {
                                ms.Write(buf, 0, bytesRead);
                            }
                        }
                        byte[] rawData = ms.ToArray();

                        // Controlla se CelesTrak ha restituito il messaggio di "Data is updated once every 2 hours" invece dei dati
                        string txt = Encoding.UTF8.GetString(rawData);
                        // A body announcing that data has not been updated is swapped for stored
                        // data when some exists. Otherwise the notice text carries on below and is
                        // handled like any other body.
                        if (txt.Contains("GP data has not updated") || txt.Contains("Data is updated once every 2 hours"))
                        {
                            byte[] fallback = GetFallbackData(url, cacheFilePath);
                            if (fallback != null)
                            {
                                Log("[ANTI-403] CelesTrak ha notificato rate limit. Servito file da cache locale (200 OK).");
                                return fallback;
                            }
                        }

                        // Salva in cache se ragionevole
                        if (rawData.Length > 50)
                        {
                            // Only bodies over 50 bytes are saved. Overwriting the file refreshes
                            // the last-write time that the 115-minute checks read.
                            File.WriteAllBytes(cacheFilePath, rawData);
                            Log($"[CACHE SALVATA] {Path.GetFileName(cacheFilePath)} ({rawData.Length} byte)");
                        }
                        return rawData;
                    }
                }
            }
            catch (WebException ex)
            {
                // In caso di errore di rete o HTTP (es. 403 Forbidden) da parte di CelesTrak:
                ex.Response?.Close();
                // Stored data is returned as if the download had succeeded. With none, throw
                // rethrows the original WebException to the caller.
                byte[] fallback = GetFallbackData(url, cacheFilePath);
                if (fallback != null)
                {
                    Log("[ANTI-403] CelesTrak ha risposto 403 (limite 2 ore attivo). Servito file da cache locale con 200 OK.");
                    return fallback;
                }
                throw;
            }
        }

        /// <summary>
        /// Ignores file age, so an expired cache file is still returned here. Lookup order is the
        /// exact cache file, then group_active.txt, then satdump's own file, with the last two
        /// tried only when "active" appears anywhere in the URL. Null means nothing was found.
        /// </summary>
        private static byte[] GetFallbackData(string url, string cacheFilePath)
        {
            // 1. Cerca in cache
            if (File.Exists(cacheFilePath))
            {
                return File.ReadAllBytes(cacheFilePath);
            }

            // 2. Se richiesto 'active', cerca altri file attivi già scaricati
            if (url.IndexOf("active", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string activePath = Path.Combine(cacheDir, "group_active.txt");
                if (File.Exists(activePath))
                {
                    return File.ReadAllBytes(activePath);
                }

                // Cerca anche in %APPDATA%\satdump\satdump_tles.txt
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string existingTle = Path.Combine(appData, "satdump", "satdump_tles.txt");
                if (File.Exists(existingTle))
                {
                    return File.ReadAllBytes(existingTle);
                }
            }

            return null;
        }

        private static void Log(string msg)
        {
            // Console.WriteLine is synchronized, so lines from concurrent requests do not mix
            // mid-line, though their order follows completion.
            string time = DateTime.Now.ToString("HH:mm:ss");
            Console.WriteLine($"[{time}] {msg}");
        }
    }
}
