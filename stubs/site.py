#!/usr/bin/env python3
# Stand-in for the game's website (https://www.game-site.example/), for this machine only: the auth,
# status, news and votes API, the file manifests and downloads, and avatar pictures. Its data is
# site.json beside it; the served files are those in out/files/, which stubs/start builds.
import datetime, json, os, secrets, ssl, struct, sys, threading, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, unquote

HERE = os.path.dirname(os.path.abspath(__file__))
FILES = os.path.join(HERE, "out", "files")
with open(os.path.join(HERE, "site.json"), encoding="utf-8") as f:
    DATA = json.load(f)
KEYS = {}  # login key -> account name
INVALID = {"keyInvalid": True, "error": "Your sign-in has ended. Sign in again."}
MAX_BODY = 65536
LOCK = threading.Lock()


def account(name):
    for a in DATA["accounts"]:
        if isinstance(name, str) and a["name"].lower() == name.strip().lower():
            return a
    return None


def by_password(body):
    a = account(body.get("username"))
    return a if a and body.get("password") == a["password"] else None


def new_key(a):
    key = secrets.token_hex(32)
    with LOCK:
        KEYS[key] = a["name"]
    return key


def by_key(body):
    with LOCK:
        name = KEYS.get(body.get("key"))
    return account(name) if name else None


def png(width=40, height=60):
    # A blank, fully transparent RGBA picture.
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    raw = b"".join(b"\0" + b"\0" * (width * 4) for _ in range(height))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 6, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b""))


def manifest(folder):
    info = DATA["files"].get(folder, {})
    root = os.path.join(FILES, folder)
    lines = ["#version " + info["version"]] if info.get("version") else []
    lines += ["#keep " + k for k in info.get("keep", [])]
    for dirpath, _, names in sorted(os.walk(root)):
        for n in sorted(names):
            full = os.path.join(dirpath, n)
            with open(full, "rb") as f:
                crc = zlib.crc32(f.read())
            lines.append("%08X %d %s" % (crc, os.path.getsize(full), os.path.relpath(full, root).replace(os.sep, "/")))
    return "\n".join(lines) + "\n"


def votes(limit):
    now = datetime.datetime.now(datetime.timezone.utc)
    items = []
    for v in DATA["votes"]["items"]:
        at = now - datetime.timedelta(minutes=v["minutesAgo"])
        item = {k: v[k] for k in ("name", "gm", "level", "world", "sites")}
        item["at"] = at.strftime("%Y-%m-%d %H:%M:%S")
        items.append((at, item))
    today = sum(1 for at, _ in items if at.date() == now.date())
    month = sum(1 for at, _ in items if (at.year, at.month) == (now.year, now.month))
    return {"today": today, "month": month, "rewardVp": DATA["votes"]["rewardVp"], "items": [i for _, i in items[:limit]]}


def auth(path, body):
    """Returns (HTTP status, reply) for one POST to api/auth/."""
    world = body.get("world")
    if path == "launcher-login":
        a = by_password(body)
        return (200, {"key": new_key(a), "name": a["name"]}) if a else (401, {"error": "Wrong username or password."})
    if path == "game-token":
        if "key" in body:
            a = by_key(body)
            if not a:
                return 200, INVALID
        else:
            a = by_password(body)
            if not a:
                return 401, {"error": "Wrong username or password."}
        if world not in DATA["status"]:
            return 400, {"error": "Unknown world."}
        reply = {"token": secrets.token_hex(16), "name": a["name"]}
        if "key" not in body and body.get("remember") is True:
            reply["key"] = new_key(a)
        return 200, reply
    if path == "launcher-character":
        a = by_key(body)
        if not a:
            return 200, INVALID
        if world not in DATA["status"]:
            return 400, {"error": "Unknown world."}
        return 200, {"character": a["characters"].get(world)}
    if path == "launcher-logout":
        with LOCK:
            KEYS.pop(body.get("key"), None)
        return 200, {"ok": True}
    return 404, {"error": "Not found."}


class Site(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, status, body, kind="application/json", headers=()):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode() if kind == "application/json" else body.encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        for h in headers:
            self.send_header(*h)
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        path = urlsplit(self.path).path
        size = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(size)
        if size > MAX_BODY:  # answered like a web server in front of the site: a plain HTML page
            return self.send(413, "<html><body><h1>413 Request Entity Too Large</h1></body></html>", "text/html")
        try:
            body = json.loads(raw or b"{}")
        except ValueError:
            return self.send(400, {"error": "Bad request."})
        if not path.startswith("/api/auth/") or not isinstance(body, dict):
            return self.send(404, {"error": "Not found."})
        self.send(*auth(path[len("/api/auth/"):], body))

    def do_GET(self):
        url = urlsplit(self.path)
        path, query = unquote(url.path), parse_qs(url.query)
        limit = int(query.get("limit", ["100"])[0])
        if path == "/api/status":
            return self.send(200, DATA["status"])
        if path == "/api/news":
            return self.send(200, {"items": DATA["news"][:limit]})
        if path == "/api/votes/recent":
            return self.send(200, votes(limit))
        if path.startswith("/avatars/") and path.endswith(".png"):
            return self.send(200, png(), "image/png")
        parts = path.strip("/").split("/")
        if len(parts) == 3 and parts[0] == "files" and parts[2] == "manifest.txt" and parts[1] in DATA["files"]:
            return self.send(200, manifest(parts[1]), "text/plain")
        full = os.path.realpath(os.path.join(FILES, *parts[1:]))
        if parts[0] == "files" and full.startswith(os.path.realpath(FILES) + os.sep) and os.path.isfile(full):
            with open(full, "rb") as f:
                data = f.read()
            rng = self.headers.get("Range", "")
            if rng.startswith("bytes=") and rng[6:].split("-")[0].isdigit():
                start = int(rng[6:].split("-")[0])
                if start < len(data):
                    return self.send(206, data[start:], "application/octet-stream",
                                     [("Content-Range", "bytes %d-%d/%d" % (start, len(data) - 1, len(data)))])
            return self.send(200, data, "application/octet-stream")
        self.send(404, {"error": "Not found."})


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", 443), Site)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
