#!/usr/bin/env python3
"""Stand-in for the Welvaren version server, which can't be had here (used by QuasaNex's
UpdaterService and PelleZa's UpdateCheckerService; point them at it with the environment
variable UpdateCheck__ApiBaseUrl=http://127.0.0.1:<port>).

usage: version_server.py RELEASES_JSON [PORT]
  Listens on 127.0.0.1:PORT (none or 0: a free port) and prints the port as its first line.
  RELEASES_JSON is a list of {"version": "1.3.0", "track": "release", "token": "...",
  "package_type": "squirrel"} (token and package_type optional), read again on each request,
  so releases can be added while it runs.

GET /api/v2/app/version   the newest release whose token is the X-Welvaren-Channel-Token header
                          (no header: the releases without a token), as
                          {"version": ..., "releases_url": ".../feed/<version>/RELEASES", "track": ...,
                          "package_type": ... ("squirrel" when the release names none)};
                          404 when there is none.
GET /feed/<version>/RELEASES  the Squirrel RELEASES line of that release; no package is served,
                          so the line names an empty one (the stand-in Update.exe reads the version).
"""
import hashlib
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

VERSION_PATH = "/api/v2/app/version"


def releases():
    with open(sys.argv[1], encoding="utf-8") as f:
        return json.load(f)


def version_key(release):
    return tuple(int(part) for part in release["version"].split("."))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        if path == VERSION_PATH:
            token = self.headers.get("X-Welvaren-Channel-Token")
            seen = [r for r in releases() if r.get("token") == token]
            if seen:
                best = max(seen, key=version_key)
                feed = f"http://{self.headers['Host']}/feed/{best['version']}/RELEASES"
                body = {"version": best["version"], "releases_url": feed, "track": best.get("track", "release"),
                        "package_type": best.get("package_type", "squirrel")}
                return self.reply(200, "application/json", json.dumps(body))
        parts = path.split("/")
        if len(parts) == 4 and parts[1] == "feed" and parts[3] == "RELEASES":
            if any(r["version"] == parts[2] for r in releases()):
                package = f"PelleZa-{parts[2]}-full.nupkg"
                return self.reply(200, "text/plain", f"{hashlib.sha1().hexdigest().upper()} {package} 0\n")
        self.reply(404, "text/plain", "not found\n")

    def reply(self, status, content_type, text):
        data = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
