#!/usr/bin/env python3
"""Stand-in for a DayZ game server's A2S query port, which can't be had here (queried by
SteamServerQuery, its example and PelleZa).

usage: a2s_server.py SERVER_JSON [PORT]
  Listens on UDP 127.0.0.1:PORT (none: 27016; 0: a free port) and prints the port as its first
  line. SERVER_JSON describes the server (see sample.json): name, map, folder, game, app_id,
  max_players, bots, os ("w"/"l"/"m"), version, game_port, steam_id, keywords, rules {key: value},
  dlcs [{bit, hash}], mods [{workshop_id, hash, name}], players [{name, score, seconds}],
  max_packet (bytes per datagram, default 1400).

A2S_INFO, A2S_RULES and A2S_PLAYER are answered with a challenge (41 + 4 bytes) until the request
carries it; A2S_PING gets 6A. The DayZ rules hold the DLCs and mods as one binary blob, escaped
(01 -> 01 01, 00 -> 01 02, FF -> 01 03) and cut into values under two-byte keys (index+1, total).
A reply longer than max_packet goes out split: FE FF FF FF | id | total | index | size | part.
"""
import json
import os
import socket
import struct
import sys

HEADER = b"\xff\xff\xff\xff"


def cstr(text):
    return text.encode("utf-8") + b"\0"


def info_reply(d):
    app_id = d.get("app_id", 221100)
    body = b"I" + bytes([17]) + cstr(d["name"]) + cstr(d["map"]) + cstr(d.get("folder", "dayz"))
    body += cstr(d.get("game", "DayZ")) + struct.pack("<H", app_id & 0xFFFF)
    body += bytes([len(d.get("players", [])), d.get("max_players", 60), d.get("bots", 0), ord("d"),
                   ord(d.get("os", "w")), 0, 0]) + cstr(d.get("version", "1.0"))
    body += bytes([0x80 | 0x10 | 0x20 | 0x01]) + struct.pack("<HQ", d.get("game_port", 2302), d.get("steam_id", 0))
    return body + cstr(d.get("keywords", "")) + struct.pack("<Q", app_id)


def dayz_blob(d):
    dlcs = sorted(d.get("dlcs", []), key=lambda x: x["bit"])
    blob = bytes([1, 0]) + struct.pack("<H", sum(1 << x["bit"] for x in dlcs))
    blob += b"".join(struct.pack("<I", x["hash"]) for x in dlcs) + bytes([len(d.get("mods", []))])
    for mod in d.get("mods", []):
        wid = mod["workshop_id"]
        wid_bytes = wid.to_bytes(max(1, (wid.bit_length() + 7) // 8), "little")
        name = mod["name"].encode("utf-8")
        blob += struct.pack("<I", mod["hash"]) + bytes([len(wid_bytes)]) + wid_bytes + bytes([len(name)]) + name
    return blob.replace(b"\x01", b"\x01\x01").replace(b"\x00", b"\x01\x02").replace(b"\xff", b"\x01\x03")


def rules_reply(d):
    blob = dayz_blob(d)
    chunks = [blob[i:i + 120] for i in range(0, len(blob), 120)]
    pairs = [bytes([i + 1, len(chunks)]) + b"\0" + chunk + b"\0" for i, chunk in enumerate(chunks)]
    pairs += [cstr(k) + cstr(str(v)) for k, v in d.get("rules", {}).items()]
    return b"E" + struct.pack("<H", len(pairs)) + b"".join(pairs)


def players_reply(d):
    players = d.get("players", [])
    return b"D" + bytes([len(players)]) + b"".join(
        bytes([i]) + cstr(p["name"]) + struct.pack("<if", p.get("score", 0), p.get("seconds", 0.0))
        for i, p in enumerate(players))


def datagrams(message, max_packet, message_id):
    if len(message) <= max_packet:
        return [message]
    size = max_packet - 12
    parts = [message[i:i + size] for i in range(0, len(message), size)]
    return [b"\xfe\xff\xff\xff" + struct.pack("<IBBH", message_id, len(parts), i, size) + part
            for i, part in enumerate(parts)]


def main():
    if len(sys.argv) < 2:
        sys.exit(__doc__)
    with open(sys.argv[1], encoding="utf-8") as f:
        d = json.load(f)
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 27016))
    print(sock.getsockname()[1], flush=True)
    challenge = os.urandom(4)
    message_id = 0
    while True:
        request, sender = sock.recvfrom(2048)
        if not request.startswith(HEADER) or len(request) < 5:
            continue
        kind, given = request[4:5], request[-4:]
        if kind == b"i":
            reply = b"j" + cstr("00000000000000")
        elif kind in (b"T", b"V", b"U") and (len(request) < 9 or given != challenge
                                                or (kind == b"T" and len(request) != 29)):
            reply = b"A" + challenge
        elif kind in (b"T", b"V", b"U"):
            reply = {b"T": info_reply, b"V": rules_reply, b"U": players_reply}[kind](d)
        else:
            continue
        message_id += 1
        for packet in datagrams(HEADER + reply, d.get("max_packet", 1400), message_id):
            sock.sendto(packet, sender)


if __name__ == "__main__":
    main()
