#!/usr/bin/env python3
"""Stand-in for the game's update server, to try the launcher on this machine.

Serves FOLDER over HTTP on 127.0.0.1:PORT and answers /manifest.json with the list the launcher
reads, computed from that folder's files on each request:
[{"path": "System/L2.exe", "size": 123, "hash": "<sha-256, lowercase hex>"}, ...]

Usage: python3 stubs/update-server/server.py FOLDER [PORT]   (port 8080 by default)
"""
import functools
import hashlib
import http.server
import json
import os
import sys


def manifest(root):
    entries = []
    for folder, _, names in os.walk(root):
        for name in sorted(names):
            full = os.path.join(folder, name)
            with open(full, "rb") as f:
                digest = hashlib.file_digest(f, "sha256").hexdigest()
            path = os.path.relpath(full, root).replace(os.sep, "/")
            entries.append({"path": path, "size": os.path.getsize(full), "hash": digest})
    return entries


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/manifest.json":
            return super().do_GET()
        body = json.dumps(manifest(self.directory)).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    root = os.path.abspath(sys.argv[1])
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8080
    handler = functools.partial(Handler, directory=root)
    print(f"update server for {root} on http://127.0.0.1:{port}/", flush=True)
    http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
