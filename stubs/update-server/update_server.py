#!/usr/bin/env python3
# Stand-in for the portal's update server (its updater/ addresses), which can't be had here.
# Usage: update_server.py PORT FOLDER. Listens on 127.0.0.1:PORT and serves FOLDER/<client>/:
#   GET /updater/<client>/version.json -> {"files": [{"path", "size", "sha256"}, ...]}, made at each request
#   GET /updater/<client>/<path>       -> that file's bytes (query string ignored); anything else 404.
import hashlib
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

folder = sys.argv[2]


def manifest(client_dir):
    files = []
    for parent, _, names in os.walk(client_dir):
        for name in sorted(names):
            full = os.path.join(parent, name)
            with open(full, "rb") as f:
                data = f.read()
            path = os.path.relpath(full, client_dir).replace(os.sep, "/")
            files.append({"path": path, "size": len(data), "sha256": hashlib.sha256(data).hexdigest()})
    return json.dumps({"files": files}).encode()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = unquote(urlsplit(self.path).path).split("/", 3)
        if len(parts) < 4 or parts[1] != "updater":
            return self.send_error(404)
        client_dir = os.path.join(folder, parts[2])
        if parts[3] == "version.json":
            body = manifest(client_dir)
        else:
            try:
                with open(os.path.join(client_dir, parts[3]), "rb") as f:
                    body = f.read()
            except OSError:
                return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print("update-server: http://127.0.0.1:%d/ over %s" % (server.server_port, folder), flush=True)
server.serve_forever()
