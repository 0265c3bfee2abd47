#!/usr/bin/env python3
"""Stand-in for the vendor's servers (not the real ones), on 127.0.0.1.

One port plays them all:
- an HTTP proxy, as the service hosts are and as http_proxy names it: it answers the test and
  ranking pages of the hosts the code names itself, shaped by the options below;
- CONNECT is answered by tunnelling into its own TLS endpoint, and a TLS handshake sent straight to
  the port is taken the same way; behind TLS it serves the cloud sync
  (/api/renbevia.php?action=sync) and the on-site sync (/wsaconfigsync) with the settings text of
  the --settings file, read at each request, or with the central-management-off answer, and the
  update feed (update_bwfs.xml, update_wsg.xml) built from --update-version and --installer;
- the installer download, over plain HTTP at /files/NAME and /files/mu/NAME (the major upgrade's);
- behind TLS too, the statistics collector: a POST to /collect is logged with its form body and
  answered 200 when it carries v, tid, cid and t, else 400.
Every request is logged with the x-* headers it carried.

    python3 stubs/vendor_servers.py PORT --cert stubs/lib/server.pem --key stubs/lib/server.key [options]
"""
import argparse
import http.server
import os
import socket
import ssl
import sys
import time
from urllib.parse import parse_qs, urlsplit
from xml.sax.saxutils import escape, quoteattr

TEST_PAGE_HOSTS = {"servicetest.flex.obsavio.com", "servicetest.vendor.example", "servicetext.vendor.example"}
CENTRAL_MANAGEMENT_OFF = "CentralManagement=0"


class Server(http.server.ThreadingHTTPServer):
    daemon_threads = True

    def handle_error(self, request, client_address):
        print("failed: %s" % sys.exc_info()[1], file=self.log, flush=True)


class Handler(http.server.BaseHTTPRequestHandler):
    """Answers in HTTP/1.0, closing each connection, so no client keeps one to a stopped server."""

    def setup(self):
        # A TLS record starts with 0x16: a client talking TLS straight to the port.
        if not isinstance(self.request, ssl.SSLSocket) and self.request.recv(1, socket.MSG_PEEK) == b"\x16":
            self.request = self.server.tls.wrap_socket(self.request, server_side=True)
        super().setup()

    def log_message(self, format, *args):
        pass

    def log_request_headers(self):
        headers = " ".join("%s=%s" % (k.lower(), v) for k, v in self.headers.items() if k.lower().startswith("x-"))
        print("%s %s %s" % (self.command, self.path, headers), file=self.server.log, flush=True)

    def answer(self, status, body, headers=(), content_type=None):
        data = body if isinstance(body, bytes) else body.encode("utf-8")
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Type", content_type or ("text/html" if body.startswith("<") else "text/plain"))
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_CONNECT(self):
        self.log_request_headers()
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        Handler(self.server.tls.wrap_socket(self.connection, server_side=True), self.client_address, self.server)
        self.close_connection = True

    def do_GET(self):
        self.log_request_headers()
        url = urlsplit(self.path)
        host = url.hostname or self.headers.get("Host", "").split(":")[0]
        options = self.server.options
        if host in TEST_PAGE_HOSTS and url.path in ("", "/"):
            time.sleep(options.delay / 1000.0)
            headers = [("Via", options.via)] if options.via else []
            mark = "<i>Flex</i>" if options.flex else "<i>Login</i>"
            self.answer(options.status, "<html><body>%s %s for %s</body></html>" % (mark, host, self.client_address[0]), headers)
        elif (url.path == "/api/renbevia.php" and parse_qs(url.query).get("action") == ["sync"]) or url.path == "/wsaconfigsync":
            if options.central_management_off:
                self.answer(200, CENTRAL_MANAGEMENT_OFF)
            else:
                with open(options.settings, encoding="utf-8") as f:
                    self.answer(200, f.read())
        elif url.path.endswith(("/update_bwfs.xml", "/update_wsg.xml")) and options.update_version:
            self.answer(200, self.update_feed(), content_type="text/xml")
        elif options.installer and url.path in ("/files/" + options.installer_name, "/files/mu/" + options.installer_name):
            with open(options.installer, "rb") as f:
                self.answer(200, f.read(), content_type="application/octet-stream")
        else:
            self.answer(404, "<html><body>Not found: %s</body></html>" % self.path)

    def do_POST(self):
        self.log_request_headers()
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8", "replace")
        print("  %s" % body, file=self.server.log, flush=True)
        fields = parse_qs(body)
        if urlsplit(self.path).path == "/collect" and all(fields.get(k) for k in ("v", "tid", "cid", "t")):
            self.answer(200, "")
        else:
            self.answer(400, "<html><body>Bad request: %s</body></html>" % self.path)

    def update_feed(self):
        options = self.server.options
        general = "<version>%s</version>" % escape(options.update_version)
        if options.major_upgrade_version:
            general += "<majorupgradeversion>%s</majorupgradeversion><majorupgradecandidate>%s</majorupgradecandidate>" % (
                escape(options.major_upgrade_version), escape(options.major_upgrade_candidate or ""))
        files = "http://127.0.0.1:%d/files" % self.server.server_address[1]
        locations = "<location>%s</location><locationmu>%s/mu</locationmu>" % (files, files)
        return "<updateinfo><general>%s</general><files><file name=%s><action><x64>%s</x64><x86>%s</x86></action></file></files></updateinfo>" % (
            general, quoteattr(options.installer_name or ""), locations, locations)


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the vendor's servers on 127.0.0.1")
    parser.add_argument("port", type=int)
    parser.add_argument("--cert", required=True, help="PEM certificate of the TLS endpoint")
    parser.add_argument("--key", required=True, help="PEM key of that certificate")
    parser.add_argument("--settings", help="file whose settings text the sync answers with")
    parser.add_argument("--central-management-off", action="store_true", help="the sync answers that central management is off")
    parser.add_argument("--no-flex", dest="flex", action="store_false", help="the test page lacks <i>Flex</i> (a captive portal)")
    parser.add_argument("--via", help="Via header of the test page (an upstream proxy)")
    parser.add_argument("--delay", type=int, default=0, help="milliseconds before the test page answers")
    parser.add_argument("--status", type=int, default=200, help="HTTP status of the test page")
    parser.add_argument("--update-version", help="version the update feed offers")
    parser.add_argument("--major-upgrade-version", help="majorupgradeversion of the update feed")
    parser.add_argument("--major-upgrade-candidate", help="majorupgradecandidate of the update feed")
    parser.add_argument("--installer", help="installer file the update feed offers for download")
    parser.add_argument("--installer-name", help="file name the feed gives it (default: the file's own)")
    parser.add_argument("--log", help="file the requests are logged to (default: standard output)")
    options = parser.parse_args()
    if options.installer and not options.installer_name:
        options.installer_name = os.path.basename(options.installer)

    server = Server(("127.0.0.1", options.port), Handler)
    server.options = options
    server.log = open(options.log, "a") if options.log else sys.stdout
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(options.cert, options.key)
    print("listening on 127.0.0.1:%d" % options.port, file=server.log, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
