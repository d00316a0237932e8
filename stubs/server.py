#!/usr/bin/env python3
# Stand-in for the update server and the releases API that Program.cs asks. It is an HTTP proxy on
# a free loopback port, which it prints: a GET, or the request inside a CONNECT's TLS, is answered
# with the file of the data folder (STUB_DATA, by default stubs/data) named like the URL's last
# path segment, or 404. The CA and the api.github.com certificate are made when missing and the
# CA is handed to Mono with cert-sync.
import fcntl, http.server, os, ssl, subprocess

here = os.path.dirname(os.path.abspath(__file__))
data = os.environ.get("STUB_DATA", os.path.join(here, "data"))
certs = os.path.join(here, "out", "certs")


def make_certs():
    os.makedirs(certs, exist_ok=True)
    with open(os.path.join(certs, "lock"), "w") as lock:
        fcntl.flock(lock, fcntl.LOCK_EX)
        if os.path.exists(os.path.join(certs, "server.pem")):
            return
        def openssl(*args):
            subprocess.run(("openssl",) + args, cwd=certs, check=True, capture_output=True)
        openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=Stub CA",
                "-keyout", "ca.key", "-out", "ca.pem")
        openssl("req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=api.github.com",
                "-keyout", "server.key", "-out", "server.csr")
        with open(os.path.join(certs, "san"), "w") as f:
            f.write("subjectAltName=DNS:api.github.com\n")
        openssl("x509", "-req", "-in", "server.csr", "-CA", "ca.pem", "-CAkey", "ca.key", "-CAcreateserial",
                "-days", "3650", "-extfile", "san", "-out", "server.crt")
        subprocess.run(("cert-sync", "--user", "ca.pem"), cwd=certs, check=True, capture_output=True)
        with open(os.path.join(certs, "server.pem"), "w") as f:
            for name in ("server.crt", "server.key"):
                f.write(open(os.path.join(certs, name)).read())


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        name = self.path.split("?")[0].rstrip("/").rsplit("/", 1)[-1]
        path = os.path.join(data, name)
        body = open(path, "rb").read() if name and os.path.isfile(path) else None
        self.send_response(200 if body is not None else 404)
        self.send_header("Content-Length", str(len(body or b"")))
        self.end_headers()
        self.wfile.write(body or b"")

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.connection = context.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb", buffering=0)
        self.close_connection = False

    def log_message(self, *args):
        pass


make_certs()
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(certs, "server.pem"))
server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
print(server.server_address[1], flush=True)
try:
    server.serve_forever()
except KeyboardInterrupt:
    pass
