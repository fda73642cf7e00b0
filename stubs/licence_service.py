#!/usr/bin/env python3
"""Stand-in for the pelvoDex USA licence web service that drasaLia calls.

The real service can't be had here. This one always refuses: it answers
addon-trial, addon-activate and addon-release with a JSON reply whose status
is not "ok", and never issues a trial, an activation or a signature.
Any other path gets 404. Listens on 127.0.0.1, port from the command line.

    python3 stubs/licence_service.py [PORT]     (default 8765)
"""
import http.server
import json
import sys

REFUSALS = {
    "addon-trial": "The trial could not be started: this licence service grants no trials.",
    "addon-activate": "The unlock code was not accepted by this licence service.",
    "addon-release": "The licence could not be released: this licence service holds no activations.",
}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        message = REFUSALS.get(self.path.rstrip("/").rsplit("/", 1)[-1])
        if message is None:
            self.send_error(404)
            return
        body = json.dumps({"status": "refused", "message": message}).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
