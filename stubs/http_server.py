#!/usr/bin/env python3
"""Stand-in web server for the example, standard library only: serves the files of the folder it
starts in for GET, and answers a POST on any path with the Content-Type and the body it received.
Binds 127.0.0.1 on the port given as its argument (8080 when none)."""
import sys
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer


class Handler(SimpleHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        reply = f"Content-Type: {self.headers.get('Content-Type')}\n".encode() + body
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)


port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
