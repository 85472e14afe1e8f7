#!/usr/bin/env python3
"""Stand-in for the update server, for local runs only: serves bot_info.json beside this file
(edit it to change Version or UpdateUrl) at http://127.0.0.1:7103/twitchbot/bot_info.json."""
import os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

PORT = int(os.environ.get("STUB_UPDATES_PORT", 7103))
INFO = os.path.join(os.path.dirname(os.path.abspath(__file__)), "bot_info.json")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != "/twitchbot/bot_info.json" or not os.path.exists(INFO):
            return self.send_error(404)
        with open(INFO, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("updates stub: " + fmt % args + "\n")


if __name__ == "__main__":
    print(f"updates stub: http://127.0.0.1:{PORT}/twitchbot/bot_info.json", flush=True)
    HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
