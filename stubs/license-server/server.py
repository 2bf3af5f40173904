#!/usr/bin/env python3
# Stand-in for the license server (https://licenses.example/validate) that LicenseServer.Validate
# asks. It ALWAYS refuses: every key, on any path, gets status "denied". The answer is plain text,
# first line the status, the rest a message. Binds to 127.0.0.1 only.
# Usage: python3 stubs/license-server/server.py --port N
import argparse
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def answer(self):
        n = int(self.headers.get("Content-Length") or 0)
        if n:
            self.rfile.read(n)
        body = b"denied\nThis stand-in license server refuses every key.\n"
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_POST = do_GET = answer

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=8765)
    HTTPServer(("127.0.0.1", p.parse_args().port), Handler).serve_forever()
