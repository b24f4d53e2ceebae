#!/usr/bin/env python3
"""Stand-in for the launcher's outside hosts, served on 127.0.0.1: Mojang's version manifest,
version JSON, client jar, library and assets (also at BMCLAPI's /assets and /maven paths); Modrinth
and CurseForge search, files and projects; Azul's Java metadata and JRE zip; GitHub's release
redirect, API and installer; the launcher's own update endpoint; and a plain stand-in for Microsoft /
Xbox / Minecraft sign-in (device code, tokens, profile, skin). Every file it serves is built at
start from its own data, with real sha1 sums.

Usage: python3 stubs/hosts.py PORT   (STUB_RELEASE sets the newest launcher release, STUB_PLAYER the
signed-in player's name). Point Settings.HostOverrides at http://127.0.0.1:PORT for each host."""
import hashlib, io, json, os, re, struct, sys, zipfile, zlib
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlparse, parse_qs

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
BASE = f"http://127.0.0.1:{PORT}"
RELEASE = os.environ.get("STUB_RELEASE", "99.0.0")
PLAYER = os.environ.get("STUB_PLAYER", "Steve")
JAVA_STUB = open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "java.exe")).read()
FILES = {}  # path -> bytes


def jar(entries):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w") as z:
        for name, data in entries.items():
            info = zipfile.ZipInfo(name)
            info.external_attr = 0o755 << 16
            z.writestr(info, data)
    return buf.getvalue()


def add(path, data, host=BASE):
    FILES[path] = data if isinstance(data, bytes) else data.encode()
    return {"url": host + path, "sha1": hashlib.sha1(FILES[path]).hexdigest(), "size": len(FILES[path])}


def png(w, h, rgba):
    raw = b"".join(b"\0" + bytes(rgba) * w for _ in range(h))
    chunk = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d))
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 6, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b"")


# --- Mojang ---
VERSIONS = [("1.20.1", "release", "2023-06-12T13:25:51+00:00"), ("1.19.4", "release", "2023-03-14T12:56:18+00:00"),
            ("23w31a", "snapshot", "2023-08-01T11:03:55+00:00"), ("b1.7.3", "old_beta", "2011-07-07T22:00:00+00:00")]
asset = add("/" + hashlib.sha1(b"stub sound").hexdigest()[:2] + "/" + hashlib.sha1(b"stub sound").hexdigest(), b"stub sound")
# Served JSON names Mojang's real hosts, so the BMCLAPI source rewrites them like the real ones.
META, DATA, LIBS = "https://piston-meta.mojang.com", "https://piston-data.mojang.com", "https://libraries.minecraft.net"
index = add("/indexes/stub.json", json.dumps({"objects": {"minecraft/sounds/stub.ogg": {"hash": asset["sha1"], "size": asset["size"]}}}), META)
lib = add("/org/stub/lib/1.0/lib-1.0.jar", jar({"org/stub/Lib.class": b"stub"}), LIBS)
manifest = []
for vid, vtype, released in VERSIONS:
    client = add(f"/v1/objects/{vid}/client.jar", jar({"net/minecraft/client/main/Main.class": vid}), DATA)
    doc = {"id": vid, "type": vtype, "releaseTime": released, "mainClass": "net.minecraft.client.main.Main",
           "javaVersion": {"majorVersion": 17}, "assetIndex": dict(index, id="stub", totalSize=asset["size"]),
           "downloads": {"client": client},
           "libraries": [{"name": "org.stub:lib:1.0", "downloads": {"artifact": dict(lib, path="org/stub/lib/1.0/lib-1.0.jar")}},
                         {"name": "org.stub:mac-only:1.0", "rules": [{"action": "allow", "os": {"name": "osx"}}],
                          "downloads": {"artifact": {"path": "org/stub/mac-only/1.0/mac-only-1.0.jar", "url": LIBS + "/org/stub/mac-only/1.0/mac-only-1.0.jar", "sha1": "0", "size": 1}}}],
           "arguments": {"game": ["--username", "${auth_player_name}", "--version", "${version_name}", "--gameDir", "${game_directory}",
                                  "--assetIndex", "${assets_index_name}", "--uuid", "${auth_uuid}", "--accessToken", "${auth_access_token}",
                                  {"rules": [{"action": "allow", "features": {"is_demo_user": True}}], "value": "--demo"}],
                         "jvm": ["-Djava.library.path=${natives_directory}", "-cp", "${classpath}"]}}
    meta = add(f"/v1/packages/{vid}.json", json.dumps(doc), META)
    manifest.append({"id": vid, "type": vtype, "url": meta["url"], "sha1": meta["sha1"], "releaseTime": released})
add("/mc/game/version_manifest_v2.json", json.dumps({"latest": {"release": "1.20.1"}, "versions": manifest}))

# --- Modrinth / CurseForge catalogue ---
PROJECTS = [
    {"id": "AANobbMI", "cf": 394468, "slug": "sodium", "title": "Sodium", "desc": "Rendering engine", "cats": ["fabric", "optimization"], "deps": ["P7dR8mSH"]},
    {"id": "P7dR8mSH", "cf": 306612, "slug": "fabric-api", "title": "Fabric API", "desc": "Core library", "cats": ["fabric", "library"], "deps": []},
    {"id": "gvQqBUqZ", "cf": 238222, "slug": "lithium", "title": "Lithium", "desc": "Server optimization", "cats": ["fabric", "optimization"], "deps": []},
]
for p in PROJECTS:
    p["file"] = add(f"/data/{p['id']}/{p['slug']}-1.0.jar", jar({"fabric.mod.json": json.dumps({"id": p["slug"], "name": p["title"], "version": "1.0",
                                                                                           "depends": {d: "*" for d in p["deps"]}})}))
    p["name"] = f"{p['slug']}-1.0.jar"
by_id = {p["id"]: p for p in PROJECTS} | {str(p["cf"]): p for p in PROJECTS}


def matches(p, q):
    return q.lower() in (p["title"] + " " + p["desc"]).lower()


def modrinth(path, q):
    if path == "/v2/search":
        facets = [f[0] for f in json.loads(q.get("facets", ["[]"])[0])]
        hits = [p for p in PROJECTS if matches(p, q.get("query", [""])[0]) and all(
            not f.startswith("categories:") or f.split(":", 1)[1] in p["cats"] for f in facets)]
        off, lim = int(q.get("offset", ["0"])[0]), int(q.get("limit", ["10"])[0])
        return {"hits": [{"project_id": p["id"], "slug": p["slug"], "title": p["title"], "description": p["desc"], "author": "stub",
                          "downloads": 1000, "categories": p["cats"], "versions": ["1.20.1"], "date_modified": "2024-01-01T00:00:00Z"}
                         for p in hits[off:off + lim]], "total_hits": len(hits)}
    m = re.fullmatch(r"/v2/project/([^/]+)(/version)?", path)
    if m and m.group(1) in by_id:
        p = by_id[m.group(1)]
        if not m.group(2):
            return {"id": p["id"], "title": p["title"]}
        return [{"version_number": "1.0", "game_versions": ["1.20.1"], "loaders": ["fabric"], "version_type": "release",
                 "date_published": "2024-01-01T00:00:00Z",
                 "dependencies": [{"project_id": d, "dependency_type": "required"} for d in p["deps"]],
                 "files": [{"url": p["file"]["url"], "filename": p["name"], "primary": True}]}]


def curseforge(path, q):
    if path == "/v1/mods/search":
        hits = [p for p in PROJECTS if matches(p, q.get("searchFilter", [""])[0])]
        return {"data": [{"id": p["cf"], "name": p["title"], "summary": p["desc"], "authors": [{"name": "stub"}], "downloadCount": 1000,
                          "categories": [{"slug": c, "name": c} for c in p["cats"] if c != "fabric"], "links": {"websiteUrl": BASE},
                          "latestFilesIndexes": [{"modLoader": 4, "gameVersion": "1.20.1"}]} for p in hits]}
    m = re.fullmatch(r"/v1/mods/(\d+)(/files)?(?:/(\d+)/download-url)?", path)
    if m and m.group(1) in by_id:
        p = by_id[m.group(1)]
        if path.endswith("download-url"):
            return {"data": p["file"]["url"]}
        if not m.group(2):
            return {"data": {"id": p["cf"], "name": p["title"]}}
        files = [{"id": p["cf"] * 10, "fileName": p["name"], "downloadUrl": p["file"]["url"], "displayName": p["title"] + " 1.0",
                  "gameVersions": ["1.20.1", "Fabric"], "releaseType": 1, "fileDate": "2024-01-01T00:00:00Z",
                  "dependencies": [{"modId": by_id[d]["cf"], "relationType": 3} for d in p["deps"]]}]
        return {"data": files[int(q.get("index", ["0"])[0]):]}


# --- GitHub / launcher updates ---
setup = add(f"/MelleVik/MicLauncher/releases/download/v{RELEASE}/MicLauncher-Setup-{RELEASE}-x64.exe", b"MZ stub installer " * 64)
release = {"tag_name": "v" + RELEASE, "body": "notes", "html_url": BASE + "/MelleVik/MicLauncher/releases/tag/v" + RELEASE,
           "assets": [{"name": f"MicLauncher-Setup-{RELEASE}-x64.exe", "browser_download_url": setup["url"], "size": setup["size"],
                       "digest": "sha256:" + hashlib.sha256(FILES[urlparse(setup["url"]).path]).hexdigest()}]}
add("/repos/MelleVik/MicLauncher/releases/latest", json.dumps(release))
add("/api/latest.php", json.dumps({"ok": True, "version": RELEASE, "notes": "notes",
                                   "assets": [{"name": release["assets"][0]["name"], "url": setup["url"], "size": setup["size"]}]}))
add(f"/skins/{PLAYER}.png", png(64, 64, (200, 150, 100, 255)))
DEVICE = {}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keeps connections open for reuse; every answer has a Content-Length

    def send(self, code, body=b"", ctype="application/json", headers=()):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        url = urlparse(self.path)
        q = parse_qs(url.query)
        if url.path == "/MelleVik/MicLauncher/releases/latest":
            return self.send(302, headers=[("Location", f"/MelleVik/MicLauncher/releases/tag/v{RELEASE}")])
        if url.path == "/metadata/v1/zulu/packages/":
            major = q.get("java_version", ["21"])[0]
            name = f"zulu{major}-jre-win_x64.zip"
            if "/zulu/" + name not in FILES:
                add("/zulu/" + name, jar({f"zulu{major}/bin/java.exe": JAVA_STUB.replace("17.0.9", major + ".0.1")}))
            return self.send(200, json.dumps([{"name": name, "download_url": BASE + "/zulu/" + name}]).encode())
        if url.path == "/minecraft/profile":
            token = self.headers.get("Authorization", "")
            if not token.startswith("Bearer mc-"):
                return self.send(401)
            return self.send(200, json.dumps({"id": hashlib.md5(PLAYER.encode()).hexdigest(), "name": PLAYER,
                                              "skins": [{"state": "ACTIVE", "url": f"{BASE}/skins/{PLAYER}.png"}]}).encode())
        data = FILES.get(re.sub(r"^/(assets|maven)/", "/", url.path))  # BMCLAPI's asset and library paths
        if data is None:
            answer = modrinth(url.path, q) if url.path.startswith("/v2/") else curseforge(url.path, q) if url.path.startswith("/v1/mods") else None
            if answer is None:
                return self.send(404, b'{"error":"not found"}')
            data = json.dumps(answer).encode()
        self.send(200, data, "application/octet-stream" if not url.path.endswith(".json") else "application/json")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0"))).decode()
        form = {k: v[0] for k, v in parse_qs(body).items()}
        path = urlparse(self.path).path
        if path.endswith("/devicecode"):
            code = hashlib.sha1(form.get("client_id", "").encode() + os.urandom(8)).hexdigest()
            DEVICE[code] = 0
            return self.send(200, json.dumps({"user_code": code[:8].upper(), "device_code": code, "verification_uri": BASE + "/link",
                                              "expires_in": 900, "interval": 1}).encode())
        if path.endswith("/token"):
            code = form.get("device_code", "")
            if code not in DEVICE:
                return self.send(400, b'{"error":"expired_token"}')
            DEVICE[code] += 1  # the user "approves" after the first poll
            if DEVICE[code] == 1:
                return self.send(400, b'{"error":"authorization_pending"}')
            return self.send(200, json.dumps({"access_token": "msa-" + code[:8], "refresh_token": "refresh-" + code[:8]}).encode())
        doc = json.loads(body or "{}")
        if path == "/user/authenticate" and doc["Properties"]["RpsTicket"].startswith("d=msa-"):
            return self.send(200, json.dumps({"Token": "xbl-token", "DisplayClaims": {"xui": [{"uhs": "42"}]}}).encode())
        if path == "/xsts/authorize" and doc["Properties"]["UserTokens"] == ["xbl-token"]:
            return self.send(200, json.dumps({"Token": "xsts-token", "DisplayClaims": {"xui": [{"uhs": "42", "xid": "2535"}]}}).encode())
        if path == "/authentication/login_with_xbox" and doc["identityToken"] == "XBL3.0 x=42;xsts-token":
            return self.send(200, json.dumps({"access_token": "mc-" + hashlib.md5(body.encode()).hexdigest(), "expires_in": 86400}).encode())
        self.send(401, b'{"error":"unauthorized"}')

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)  # listening before the line that says so
    print(f"stub hosts on {BASE}", flush=True)
    server.serve_forever()
