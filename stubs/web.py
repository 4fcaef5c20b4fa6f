#!/usr/bin/env python3
"""Stand-in for the outside web services the launcher talks to (the account service, the
internet-address service, the public server directory, the update service, NVIDIA's release
archives): one small HTTP server on 127.0.0.1.

The launcher asks for https://host/path as $WELVAVEL_SERVICES/host/path, so every route here is
keyed by (method, "/host/path"). Usage: web.py --port N. Serves until killed; logs each request
to stderr. State lives in memory (STATE) or in files under stubs/out (OUT).
"""
import argparse
import json
import os
import sys
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

OUT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "out")
STATE = {}  # shared by the routes (accounts etc.); lost when the server stops

ROUTES = {}  # (method, "/host/path") -> handler; a path ending in "/*" takes everything below it


def route(method, path):
    """Adds a handler. It gets a Request and returns (status, body) or (status, body, headers);
    a dict or list body is sent as JSON, str as text/plain, bytes as they are."""
    def add(handler):
        ROUTES[(method, path.rstrip("/"))] = handler
        return handler
    return add


class Request:
    def __init__(self, handler, method):
        url = urllib.parse.urlsplit(handler.path)
        self.method = method
        self.path = urllib.parse.unquote(url.path)  # "/host/path"
        self.query = {k: v[0] for k, v in urllib.parse.parse_qs(url.query, keep_blank_values=True).items()}
        self.headers = handler.headers
        self.client = handler.client_address[0]
        length = int(handler.headers.get("Content-Length") or 0)
        self.body = handler.rfile.read(length) if length else b""
        kind = handler.headers.get("Content-Type") or ""
        self.form = {}   # urlencoded fields of a POST
        self.json = None  # the parsed JSON body, if it is JSON
        if "json" in kind or self.body[:1] in (b"{", b"["):
            try:
                self.json = json.loads(self.body.decode("utf-8"))
            except ValueError:
                pass
        elif self.body:
            self.form = {k: v[0] for k, v in urllib.parse.parse_qs(self.body.decode("utf-8", "replace"), keep_blank_values=True).items()}


def find(method, path):
    path = path.rstrip("/")
    if (method, path) in ROUTES:
        return ROUTES[(method, path)]
    best = None
    for (m, p), handler in ROUTES.items():
        if m == method and p.endswith("/*") and (path + "/").startswith(p[:-1]):
            if best is None or len(p) > len(best[0]):
                best = (p, handler)
    return best[1] if best else None


# ---------------------------------------------------------------------------------------------
# Routes. Add each service's routes below, keyed by the method and "/host/path" of the public
# address the launcher would ask for (e.g. @route("POST", "/accounts.example/login")).
# ---------------------------------------------------------------------------------------------

@route("GET", "/api.ipify.org/")
def ipify(req):
    """The internet-address service: the caller's address as this server sees it."""
    if req.query.get("format") == "json":
        return 200, {"ip": req.client}
    return 200, req.client


# The account service (accounts.example): accounts by online ID (any case), each with the key the
# launcher builds from the ID and the password, and the email; each sign-in gets a new pass.
def account_fields(req):
    fields = req.json if isinstance(req.json, dict) else req.form
    return str(fields.get("online", "")), str(fields.get("password", "")), str(fields.get("email", ""))


@route("POST", "/accounts.example/account/register")
def account_register(req):
    online, key, email = account_fields(req)
    accounts = STATE.setdefault("accounts", {})
    if not online or not key or "@" not in email:
        return 200, {"result": False, "message": "An account needs an online ID, a password and an email."}
    if online.lower() in accounts:
        return 200, {"result": False, "message": "That online ID is taken. Pick another one."}
    accounts[online.lower()] = {"online": online, "key": key, "email": email}
    return 200, {"result": True, "online": online, "pass": os.urandom(16).hex()}


@route("POST", "/accounts.example/account/check")
def account_check(req):
    online, key, _ = account_fields(req)
    account = STATE.setdefault("accounts", {}).get(online.lower())
    if account is None or account["key"] != key:
        return 200, {"result": False, "message": "Wrong online ID or password."}
    return 200, {"result": True, "online": account["online"], "pass": os.urandom(16).hex()}


# The public server directory (accounts.example/servers): a server enters itself (name, port,
# token) at the address it is seen from, again every 30 seconds; entries older than 90 seconds go.
@route("POST", "/accounts.example/servers")
def directory_enter(req):
    fields = req.json if isinstance(req.json, dict) else req.form
    port = int(fields.get("port", 7890))
    STATE.setdefault("servers", {})[(req.client, port)] = {
        "address": req.client, "port": port, "token": str(fields.get("token", "")),
        "name": str(fields.get("name", "")), "seen": time.time()}
    return 200, {"result": True}


@route("GET", "/accounts.example/servers")
def directory_list(req):
    servers = STATE.setdefault("servers", {})
    for place in [p for p, s in servers.items() if time.time() - s["seen"] > 90]:
        del servers[place]
    return 200, {"servers": [{k: v for k, v in s.items() if k != "seen"} for s in servers.values()]}


# NVIDIA's release archives (github.com), which the Graphics page's download fetches: small zip
# archives of stand-in files under the names the page uses. They are not NVIDIA's files, so they
# never match the SHA-256 values the launcher pins for NVIDIA's.
import io
import zipfile


def zipped(files):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
        for name, data in files.items():
            archive.writestr(name, data)
    return buffer.getvalue()


def nvidia_stand_ins(folder, names):
    return zipped({folder + name: b"stand-in for NVIDIA's " + name.encode() + b", not NVIDIA's file\n" for name in names})


NVIDIA = {
    "/github.com/NVIDIA/DLSS/archive/refs/tags/v310.9.16.zip":
        nvidia_stand_ins("DLSS-310.9.16/lib/Windows_x86_64/rel/", ["nvngx_dlss.dll", "nvngx_dlssg.dll"]),
    "/github.com/NVIDIA-RTX/Streamline/releases/download/v2.14.16/streamline-sdk-v2.14.16.zip":
        nvidia_stand_ins("bin/x64/", ["sl.interposer.dll", "sl.common.dll", "sl.dlss.dll", "sl.dlss_g.dll",
                                      "sl.reflex.dll", "sl.pcl.dll", "NvLowLatencyVk.dll"]),
}
for _path, _archive in NVIDIA.items():
    route("GET", _path)(lambda req, archive=_archive: (200, archive, {"Content-Type": "application/zip"}))


# The update service (updates.example/welvavel7): latest.json names the newest version and the
# address of its package, a zip of files under the launcher's folder. Both are files in
# stubs/out/updates, made at start: the package holds the stand-in renderer and the launcher's own
# build (the file in use an update moves aside). A try can edit them: another version, a broken
# or a missing package.
UPDATES = os.path.join(OUT, "updates")
UPDATE_VERSION = "1.1.0"


def make_update():
    os.makedirs(UPDATES, exist_ok=True)
    package = "welvavel7-%s.zip" % UPDATE_VERSION
    repo = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
    with zipfile.ZipFile(os.path.join(UPDATES, package), "w", zipfile.ZIP_DEFLATED) as archive:
        for name, path in (("libs/libSceVideoOut.prx", os.path.join(OUT, "libSceVideoOut.prx")),
                           ("WelvaVel.exe", os.path.join(repo, "src", "bin", "Debug", "net48", "WelvaVel.exe"))):
            if os.path.isfile(path):
                archive.write(path, name)
    with open(os.path.join(UPDATES, "latest.json"), "w") as latest:
        json.dump({"version": UPDATE_VERSION, "package": "https://updates.example/welvavel7/" + package}, latest)


@route("GET", "/updates.example/welvavel7/*")
def updates(req):
    path = os.path.join(UPDATES, os.path.basename(req.path))
    if not os.path.isfile(path):
        return 404, {"error": "no such file: " + req.path}
    with open(path, "rb") as served:
        return 200, served.read(), {"Content-Type": "application/json" if path.endswith(".json") else "application/zip"}


make_update()

# ---------------------------------------------------------------------------------------------


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, method):
        req = Request(self, method)
        handler = find("GET" if method == "HEAD" else method, req.path)
        if handler is None:
            result = (404, {"error": "no stand-in route for " + method + " " + req.path})
        else:
            try:
                result = handler(req)
            except Exception as e:  # a broken route answers 500 instead of dropping the connection
                self.log_message("route failed: %r", e)
                result = (500, {"error": str(e)})
        status, body = result[0], result[1]
        headers = dict(result[2]) if len(result) > 2 else {}
        if isinstance(body, (dict, list)):
            body, kind = json.dumps(body).encode("utf-8"), "application/json"
        elif isinstance(body, str):
            body, kind = body.encode("utf-8"), "text/plain; charset=utf-8"
        else:
            body, kind = body or b"", "application/octet-stream"
        headers.setdefault("Content-Type", kind)
        self.send_response(status)
        for k, v in headers.items():
            self.send_header(k, v)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if method != "HEAD":
            self.wfile.write(body)

    def do_GET(self): self.answer("GET")
    def do_HEAD(self): self.answer("HEAD")
    def do_POST(self): self.answer("POST")
    def do_PUT(self): self.answer("PUT")
    def do_DELETE(self): self.answer("DELETE")


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the launcher's outside web services.")
    parser.add_argument("--port", type=int, default=18080)
    args = parser.parse_args()
    os.makedirs(OUT, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    print("web stand-in on http://127.0.0.1:%d" % args.port, file=sys.stderr, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
