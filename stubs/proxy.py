#!/usr/bin/env python3
"""Stand-in for Microsoft's download servers (go.microsoft.com, aka.ms).

A small HTTP proxy on 127.0.0.1 that http_proxy points at. CONNECT tunnels to these hosts are
TLS-terminated with a host certificate that env.sh makes for the run (signed by a CA trusted for
that run only). HEAD and GET for the four SQL Server Express link ids serve that edition's
bootstrapper, /ssmsfullsetup serves vs_SSMS.exe, each from the served folder with its
Content-Length; any other path, or a file that is not there, gets 404. CONNECT to any other host
is relayed as a plain tunnel, so package restores that honour http_proxy still work.

Usage: proxy.py SERVED_DIR HOST_CERT HOST_KEY PORT_FILE
"""
import os
import select
import socket
import ssl
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

YOLLAR = {
    ("go.microsoft.com", "/fwlink/?linkid=853017"): "SQL2017-SSEI-Expr.exe",
    ("go.microsoft.com", "/fwlink/?linkid=866658"): "SQL2019-SSEI-Expr.exe",
    ("go.microsoft.com", "/fwlink/?linkid=2215160"): "SQL2022-SSEI-Expr.exe",
    ("go.microsoft.com", "/fwlink/?linkid=2216019"): "SQL2025-SSEI-Expr.exe",
    ("aka.ms", "/ssmsfullsetup"): "vs_SSMS.exe",
}

HOSTLAR = {h for h, _ in YOLLAR}


class Vekil(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunel = None

    def log_message(self, format, *args):
        sys.stderr.write("proxy: " + (format % args) + "\n")

    def do_CONNECT(self):
        host, _, port = self.path.partition(":")
        host = host.lower()
        if host not in HOSTLAR:
            self.aktar(host, int(port or 443))
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.close_connection = True
        try:
            baglanti = self.server.tls.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            self.log_message("TLS %s: %s", host, e)
            return
        type("Tunel", (Vekil,), {"tunel": host})(baglanti, self.client_address, self.server)

    def aktar(self, host, port):
        self.close_connection = True
        try:
            uzak = socket.create_connection((host, port), timeout=30)
        except OSError:
            self.send_error(502)
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        soketler = [self.connection, uzak]
        with uzak:
            while True:
                hazir, _, _ = select.select(soketler, [], [], 60)
                if not hazir:
                    return
                for s in hazir:
                    veri = s.recv(65536)
                    if not veri:
                        return
                    (uzak if s is self.connection else self.connection).sendall(veri)

    def do_HEAD(self):
        self.gonder(False)

    def do_GET(self):
        self.gonder(True)

    def gonder(self, govde):
        if self.tunel:
            host, yol = self.tunel, self.path
        else:
            u = urlsplit(self.path)
            host, yol = (u.hostname or ""), u.path + ("?" + u.query if u.query else "")
        ad = YOLLAR.get((host.lower(), yol.lower()))
        dosya = os.path.join(self.server.klasor, ad) if ad else None
        if not dosya or not os.path.isfile(dosya):
            self.send_response(404)
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(os.path.getsize(dosya)))
        self.end_headers()
        if govde:
            with open(dosya, "rb") as f:
                self.wfile.write(f.read())


def main():
    klasor, sertifika, anahtar, port_dosyasi = sys.argv[1:5]
    sunucu = ThreadingHTTPServer(("127.0.0.1", 0), Vekil)
    sunucu.daemon_threads = True
    sunucu.klasor = klasor
    sunucu.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    sunucu.tls.load_cert_chain(sertifika, anahtar)
    with open(port_dosyasi + ".tmp", "w") as f:
        f.write(str(sunucu.server_address[1]))
    os.replace(port_dosyasi + ".tmp", port_dosyasi)
    sunucu.serve_forever()


if __name__ == "__main__":
    main()
