# Stand-in for CelesTrak's GP service (celestrak.org), for running and testing the proxy here.
# Usage: python3 stubs/celestrak.py PORT HOME
# It makes a self-signed certificate for celestrak.org and www.celestrak.org, trusted by Mono for a
# program whose XDG_CONFIG_HOME is HOME, then listens on 127.0.0.1:PORT as an HTTP proxy: CONNECT
# goes on in TLS with that certificate, a plain GET is answered without TLS. It answers
# /NORAD/elements/gp.php?GROUP=NAME or CATNR=N from celestrak.tle beside it, and, as CelesTrak
# does, a query asked again within two hours of its last answer gets 403.
import os, ssl, subprocess, sys, time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

port, home = int(sys.argv[1]), sys.argv[2]
trust = os.path.join(home, ".mono", "new-certs", "Trust")
os.makedirs(trust, exist_ok=True)
cert, key = os.path.join(home, "celestrak-stub.crt"), os.path.join(home, "celestrak-stub.key")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-keyout", key,
                "-out", cert, "-subj", "/CN=celestrak.org",
                "-addext", "subjectAltName=DNS:celestrak.org,DNS:www.celestrak.org"],
               check=True, capture_output=True)
subject_hash = subprocess.run(["openssl", "x509", "-subject_hash", "-noout", "-in", cert],
                              check=True, capture_output=True, text=True).stdout.strip()
with open(cert) as src, open(os.path.join(trust, subject_hash + ".0"), "w") as dst:
    dst.write(src.read())
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(cert, key)

# Each entry: its groups, then name, line 1, line 2.
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "celestrak.tle")) as f:
    lines = [l.rstrip("\n") for l in f if l.strip() and not l.startswith("#")]
catalogue = [(lines[i].split(), lines[i + 1:i + 4]) for i in range(0, len(lines), 4)]
last_answer = {}  # query -> time of its last 200 answer


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        self.send_response(200, "Connection established")
        self.end_headers()
        self.connection = tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb", buffering=0)
        self.close_connection = False

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/NORAD/elements/gp.php":
            return self.answer(404, "Not Found")
        query = {k.upper(): v[0] for k, v in parse_qs(url.query).items()}
        now = time.time()
        if url.query in last_answer and now - last_answer[url.query] < 2 * 3600:
            at = datetime.fromtimestamp(last_answer[url.query], timezone.utc).strftime("%Y-%m-%d %H:%M:%S")
            return self.answer(403, f"GP data has not updated since your last successful download of "
                                    f"{url.query} at {at} UTC.\nData is updated once every 2 hours.")
        if "CATNR" in query:
            found = [tle for groups, tle in catalogue if tle[1][2:7].strip() == query["CATNR"]]
        else:
            found = [tle for groups, tle in catalogue if query.get("GROUP", "").lower() in groups]
        last_answer[url.query] = now
        self.answer(200, "\n".join(l for tle in found for l in tle) if found else "No GP data found")

    def answer(self, status, text):
        body = (text + "\n").encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


print(f"CelesTrak stand-in on 127.0.0.1:{port}, certificate trusted under {trust}", flush=True)
ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
