#!/usr/bin/env python3
"""Stand-in for Steam's Web API server list (IGameServersService/GetServerList), which can't be
had here (asked by PelleZa's ServerDiscoveryService when a server is added by address).

usage: steam_webapi.py SERVERS_JSON [PORT]
  Listens on HTTP 127.0.0.1:PORT (none or 0: a free port) and prints the port as its first line.
  SERVERS_JSON is a list of servers as Steam lists them (see servers.json): addr ("ip:queryport"),
  gameport, steamid, name, appid, gamedir, map, players, max_players, secure, dedicated, ...

GET /IGameServersService/GetServerList/v1/?key=KEY&filter=\\addr\\IP[:PORT]\\appid\\ID[&limit=N]
answers {"response":{"servers":[...]}} with the servers matching every key of the filter (addr
by IP, or IP and query port; appid; gamedir), {"response":{}} when none does, and 403 without
a key. Point the launcher at it with SteamWebApi__BaseUrl=http://127.0.0.1:PORT.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

PATH = "/IGameServersService/GetServerList/v1/"


def parse_filter(text):
    parts = text.split("\\")
    if parts and parts[0] == "":
        parts = parts[1:]
    return dict(zip(parts[0::2], parts[1::2]))


def matches(server, flt):
    for key, value in flt.items():
        if key == "addr":
            addr = server.get("addr", "")
            if addr != value and addr.rsplit(":", 1)[0] != value:
                return False
        elif key == "appid":
            if str(server.get("appid")) != value:
                return False
        elif key == "gamedir":
            if server.get("gamedir", "").lower() != value.lower():
                return False
    return True


class Handler(BaseHTTPRequestHandler):
    servers = []

    def do_GET(self):
        url = urlparse(self.path)
        query = parse_qs(url.query)
        if url.path.rstrip("/") != PATH.rstrip("/"):
            return self.reply(404, {"error": "unknown method"})
        if not query.get("key", [""])[0]:
            return self.reply(403, {"error": "a key is required"})
        flt = parse_filter(query.get("filter", [""])[0])
        limit = int(query.get("limit", ["10000"])[0])
        found = [s for s in self.servers if matches(s, flt)][:limit]
        self.reply(200, {"response": {"servers": found} if found else {}})

    def reply(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


def main():
    if len(sys.argv) < 2:
        sys.exit(__doc__)
    with open(sys.argv[1], encoding="utf-8") as f:
        Handler.servers = json.load(f)
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 0
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
