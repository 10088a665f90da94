#!/usr/bin/env python3
"""Stand-in for the discovery website, which can't be had here (asked by PelleZa's
WebsiteServerDiscoveryService for the Discover tab). It keeps listings, their mods and editors,
groups, shared lists, the blacklist and reports in memory, starting from a JSON file.

usage: website.py DATA_JSON TOKEN [PORT]
  Listens on HTTP 127.0.0.1:PORT (none or 0: a free port) and prints the port as its first line.
  DATA_JSON (see listings.json): client_secret, admins (Steam ids), languages, groups, servers
  (the website's snake_case fields, with mods [{id, name}]).
  TOKEN: the client auth token the browser sign-in would have issued (sign-in itself is not
  rebuilt). Signed-in calls must carry it as X-ClientAuthToken with X-ClientAuthSteamId, and the
  same steam_id and the client_secret in the query or JSON body; else 401.

Endpoints (as the launcher calls them): /api/v2/discovery/export/{check,full,updates?since=ms}
(gzip JSON, live servers only), /servers/client/all, /languages, /client/permissions,
/client/auth-eligibility; /api/v3/discovery/servers/client (add a draft), /servers/{id}/client
(PUT edit, DELETE), /servers/{id}/client/{verify,unverify,publish,report,editors[/{editorId}]}
(editors read under /api/v2/discovery), /groups/client, /groups/{id}/client, /lists/client/...,
/blacklist/client, /blacklist/{id}/client; admin reads /api/v2/admin/{blacklist,lists,groups,
reports}. Admins are the Steam ids in DATA_JSON; owners and editors may edit their listings.
Point the launcher at it with ServerDiscovery__WebsiteUrl=http://127.0.0.1:PORT.
"""
import gzip
import json
import re
import sys
import time
import uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from threading import Lock
from urllib.parse import parse_qs, urlparse

LOCK = Lock()
EDITABLE = ["friendly_name", "map_name", "about_text", "website_url", "discord_invite", "server_type",
            "has_ai_encounters", "is_roleplay", "wipe_date", "language", "server_group_id",
            "reboot_time_utc", "reboot_interval_minutes"]


def now_ms():
    return int(time.time() * 1000)


def camel(name):
    head, *rest = name.split("_")
    return head + "".join(p.title() for p in rest)


class Site:
    def __init__(self, data, token):
        self.secret = data.get("client_secret", "")
        self.admins = set(data.get("admins", []))
        self.languages = data.get("languages", ["English"])
        self.token = token
        self.groups = {g["id"]: g for g in data.get("groups", [])}
        self.servers = {}
        for s in data.get("servers", []):
            s.setdefault("editors", [])
            self.servers[s["id"]] = s
        self.lists, self.blacklist, self.reports = {}, [], []
        self.next_id = 1000

    def new_id(self):
        self.next_id += 1
        return self.next_id

    def group_name(self, s):
        g = self.groups.get(s.get("server_group_id"))
        return g["group_name"] if g else ""

    def may_edit(self, s, who):
        return who in self.admins or who in (s.get("owner_steam_id"), s.get("added_by_steam_id")) \
            or any(e["steam_id"] == who for e in s["editors"])

    def api_item(self, s, who):
        item = {k: v for k, v in s.items() if k != "editors"}
        item["server_group"] = self.group_name(s)
        item["is_editor"] = bool(who) and self.may_edit(s, who)
        return item

    def export_item(self, s):
        item = {camel(k): v for k, v in s.items() if k not in ("editors", "server_group_id", "dlcFlags")}
        item["dlcFlags"] = s.get("dlcFlags", 0)
        item["serverGroup"] = self.group_name(s)
        item["countryCode"] = s.get("country_code") or ""
        item["addedBySteamId"] = s.get("added_by_steam_id") or ""
        return item

    def list_info(self, l, who):
        return {k: l[k] for k in ("list_id", "list_name", "admin_alias", "created_by_steam_id", "created_at", "updated_at")} | {
            "is_owner": l["created_by_steam_id"] == who, "is_subscribed": who in l["subscribers"]}

    def blacklisted(self, kind, value):
        return any(b["entity_type"] == kind and b["entity_value"] == str(value) for b in self.blacklist)


class Handler(BaseHTTPRequestHandler):
    site = None

    def log_message(self, *args):
        pass

    def reply(self, status, body=None, raw=None):
        data = raw if raw is not None else json.dumps(body if body is not None else {}).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/octet-stream" if raw is not None else "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def signed_in(self, query, body):
        """The caller's Steam id when token, steam_id and secret agree; else None."""
        who = self.headers.get("X-ClientAuthSteamId", "")
        given = body.get("steam_id") or query.get("steam_id", [""])[0]
        secret = body.get("client_secret") or query.get("client_secret", [""])[0]
        ok = self.headers.get("X-ClientAuthToken") == self.site.token and who and given == who and secret == self.site.secret
        return who if ok else None

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        data = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            chunk = self.rfile.read(size + 2)[:size]
            if size == 0:
                return data
            data += chunk

    def handle_any(self, method):
        url = urlparse(self.path)
        query = parse_qs(url.query)
        body = json.loads(self.read_body() or b"{}")
        with LOCK:
            status, result = self.route(method, url.path, query, body)
        if isinstance(result, bytes):
            self.reply(status, raw=result)
        else:
            self.reply(status, result)

    do_GET = lambda self: self.handle_any("GET")
    do_POST = lambda self: self.handle_any("POST")
    do_PUT = lambda self: self.handle_any("PUT")
    do_DELETE = lambda self: self.handle_any("DELETE")

    def route(self, method, path, query, body):
        site = self.site
        q = lambda k: query.get(k, [""])[0]
        live = [s for s in site.servers.values() if s.get("is_live")]

        # Open reads.
        if path == "/api/v2/discovery/export/check":
            return 200, {"timestamp": max((s["updated_date"] for s in live), default=0), "hash": ""}
        if path in ("/api/v2/discovery/export/full", "/api/v2/discovery/export/updates"):
            since = int(q("since") or 0)
            items = [site.export_item(s) for s in live if s["updated_date"] > since]
            return 200, gzip.compress(json.dumps({"version": 3, "generatedAt": now_ms(), "servers": items}).encode())
        if path == "/api/v2/discovery/languages":
            return 200, {"languages": site.languages}
        if path == "/api/v3/discovery/groups/client" and method == "GET":
            return 200, {"groups": list(site.groups.values())}
        if path == "/api/v2/discovery/lists/resolve":
            l = site.lists.get(q("q"))
            return (200, site.list_info(l, "")) if l else (404, {"error": "not found"})
        if path == "/api/v2/discovery/client/auth-eligibility":
            return (200, {"eligible": q("steam_id") in site.admins}) if q("client_secret") == site.secret else (401, {})

        who = self.signed_in(query, body)
        if who is None:
            return 401, {"error": "sign in required"}
        admin = who in site.admins
        if path == "/api/v2/discovery/client/permissions":
            return 200, {"has_admin_permissions": admin, "is_super_user": admin, "is_admin": admin}
        if path == "/api/v2/discovery/servers/client/all":
            mine = [s for s in site.servers.values() if s.get("is_live") or site.may_edit(s, who)]
            return 200, {"is_admin": admin, "servers": [site.api_item(s, who) for s in mine]}

        if path == "/api/v3/discovery/servers/client" and method == "POST":
            if site.blacklisted("steam_user", who) or site.blacklisted("server_ip", body.get("server_ip")):
                return 403, {"error": "You or this address are blacklisted from Discover"}
            if any(s["server_ip"] == body.get("server_ip") and s["server_port"] == body.get("server_port") for s in site.servers.values()):
                return 409, {"error": "This server is already listed"}
            sid, stamp = site.new_id(), now_ms()
            server = {"id": sid, "server_ip": body.get("server_ip"), "server_port": body.get("server_port"), "query_port": None,
                      "mods": [], "editors": [], "is_live": False, "is_verified": False, "verified_at": None, "dlcFlags": 0,
                      "country_code": "", "added_by_steam_id": who, "owner_steam_id": who, "added_date": stamp, "updated_date": stamp}
            server.update({k: body.get(k) for k in EDITABLE})
            site.servers[sid] = server
            return 200, {"ok": True, "id": sid, "requires_approval": True, "verified": False}

        m = re.fullmatch(r"/api/v[23]/discovery/servers/(\d+)/client(?:/(\w+))?(?:/(\d+))?", path)
        if m:
            server = site.servers.get(int(m.group(1)))
            action, sub = m.group(2), m.group(3)
            if server is None:
                return 404, {"error": "server not found"}
            if action == "report":
                site.reports.append({"id": site.new_id(), "server_id": server["id"], "category": body.get("category"),
                                     "details": body.get("details"), "steam_id": who, "reported_at": now_ms()})
                return 200, {"ok": True}
            if not site.may_edit(server, who) or (action in ("verify", "unverify") and not admin):
                return 403, {"error": "not allowed"}
            stamp = now_ms()
            if action is None and method == "DELETE":
                del site.servers[server["id"]]
                for l in site.lists.values():
                    l["server_ids"] = [i for i in l["server_ids"] if i != server["id"]]
                return 200, {"ok": True}
            if action is None and method == "PUT":
                server.update({k: v for k, v in body.items() if k in EDITABLE})
            elif action in ("verify", "unverify"):
                server["is_verified"], server["verified_at"] = action == "verify", stamp if action == "verify" else None
            elif action == "publish":
                server["is_live"] = True
            elif action == "editors" and method == "GET":
                return 200, {"items": server["editors"]}
            elif action == "editors" and method == "POST":
                if any(e["steam_id"] == body.get("editor_steam_id") for e in server["editors"]):
                    return 409, {"error": "already an editor"}
                editor = {"id": site.new_id(), "name": body.get("editor_name") or "", "steam_id": body.get("editor_steam_id")}
                server["editors"].append(editor)
                return 200, editor
            elif action == "editors" and method == "DELETE" and sub:
                server["editors"] = [e for e in server["editors"] if e["id"] != int(sub)]
                return 200, {"ok": True}
            else:
                return 404, {"error": "unknown action"}
            server["updated_date"] = stamp
            return 200, {"ok": True}

        if path == "/api/v3/discovery/groups/client" and method == "POST":
            gid, stamp = site.new_id(), now_ms()
            site.groups[gid] = {"id": gid, "group_name": body.get("group_name"), "created_by_steam_id": who,
                                "created_at": stamp, "updated_at": stamp}
            return 200, {"ok": True, "id": gid, "group_name": body.get("group_name")}
        m = re.fullmatch(r"/api/v3/discovery/groups/(\d+)/client", path)
        if m:
            group = site.groups.get(int(m.group(1)))
            if group is None:
                return 404, {"error": "group not found"}
            if not admin and group["created_by_steam_id"] != who:
                return 403, {"error": "not allowed"}
            if method == "DELETE":
                del site.groups[group["id"]]
                cleared = [s["id"] for s in site.servers.values() if s.get("server_group_id") == group["id"]]
                for sid in cleared:
                    site.servers[sid]["server_group_id"], site.servers[sid]["updated_date"] = None, now_ms()
                return 200, {"cleared_server_ids": cleared}
            if "owner_steam_id" in body:
                group["created_by_steam_id"] = body["owner_steam_id"]
            if "group_name" in body:
                group["group_name"] = body["group_name"]
            group["updated_at"] = now_ms()
            return 200, {"ok": True}

        if path.startswith("/api/v3/discovery/lists/client") or path.startswith("/api/v2/discovery/lists"):
            return self.lists_route(method, path, q, body, who, admin)

        if path == "/api/v3/discovery/blacklist/client" and admin:
            site.blacklist.append({"id": site.new_id(), "entity_type": body.get("entity_type"), "entity_value": body.get("entity_value"),
                                   "reason": body.get("reason"), "blacklisted_by_steam_id": who, "blacklisted_by_name": None,
                                   "blacklisted_at": datetime.now(timezone.utc).isoformat()})
            return 200, {"ok": True}
        m = re.fullmatch(r"/api/v3/discovery/blacklist/(\d+)/client", path)
        if m and admin:
            before = len(site.blacklist)
            site.blacklist = [b for b in site.blacklist if b["id"] != int(m.group(1))]
            return (200, {"ok": True}) if len(site.blacklist) < before else (404, {"error": "not found"})
        if path.startswith("/api/v2/admin/") and admin:
            what = path.rsplit("/", 1)[1]
            items = {"blacklist": site.blacklist, "reports": site.reports, "groups": list(site.groups.values()),
                     "lists": [{"list_name": l["list_name"]} for l in site.lists.values()]}.get(what)
            return (200, {"items": items}) if items is not None else (404, {})
        return (403, {"error": "admins only"}) if path.startswith(("/api/v2/admin", "/api/v3/discovery/blacklist")) else (404, {"error": "unknown"})

    def lists_route(self, method, path, q, body, who, admin):
        site = self.site
        lists = site.lists
        if path == "/api/v3/discovery/lists/client" and method == "GET":
            return 200, {"lists": [site.list_info(l, who) for l in lists.values()
                                   if l["created_by_steam_id"] == who or who in l["subscribers"]]}
        if path in ("/api/v2/discovery/lists/search", "/api/v2/discovery/lists/client/search"):
            text = q("q").lower()
            return 200, {"lists": [site.list_info(l, who) for l in lists.values() if text in l["list_name"].lower() or text == l["list_id"]]}
        if path == "/api/v3/discovery/lists/client/create":
            if sum(l["created_by_steam_id"] == who for l in lists.values()) >= 10:
                return 409, {"error": "list_limit_reached", "limit": 10}
            lid, stamp = uuid.uuid4().hex[:12], now_ms()
            lists[lid] = {"list_id": lid, "list_name": body.get("list_name") or "", "admin_alias": None, "created_by_steam_id": who,
                          "created_at": stamp, "updated_at": stamp, "server_ids": [], "subscribers": set()}
            return 200, {"ok": True, "list_id": lid}
        m = re.fullmatch(r"/api/v[23]/discovery/lists/client/([^/]+)/(entries|toggle-server)", path)
        key = m.group(1) if m else body.get("identifier")
        l = lists.get(key)
        if l is None:
            return 404, {"error": "list not found"}
        owner = admin or l["created_by_steam_id"] == who
        if m and m.group(2) == "entries":
            return 200, {"server_ids": l["server_ids"]}
        action = "toggle" if m else path.rsplit("/", 1)[1]
        if action == "subscribe":
            l["subscribers"].add(who)
        elif action == "unsubscribe":
            l["subscribers"].discard(who)
        elif not owner:
            return 403, {"error": "not allowed"}
        elif action == "toggle":
            sid = body.get("server_id")
            l["server_ids"] = [i for i in l["server_ids"] if i != sid] if sid in l["server_ids"] else l["server_ids"] + [sid]
        elif action == "update":
            l["list_name"] = body.get("list_name") or l["list_name"]
        elif action == "alias" and admin:
            l["admin_alias"] = body.get("admin_alias") or None
        elif action == "delete":
            del lists[key]
            return 200, {"ok": True}
        else:
            return 403, {"error": "not allowed"}
        l["updated_at"] = now_ms()
        return 200, {"ok": True}


def main():
    if len(sys.argv) < 3:
        sys.exit(__doc__)
    with open(sys.argv[1], encoding="utf-8") as f:
        Handler.site = Site(json.load(f), sys.argv[2])
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[3]) if len(sys.argv) > 3 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
