#!/usr/bin/env python3
"""Stand-in for the music service, for local runs only, on 127.0.0.1:7102.

- Accounts: /authorize (authorization code, approved at once for a client id of
  spotify_data.json) and /api/token (authorization_code and refresh_token grants, client id and
  secret checked).
- Web API under /v1: search over the catalogue of spotify_data.json, tracks, a player whose
  progress follows the clock and moves on to the next queued track when one ends, add to queue,
  skip to next, current playback, the user's playlists and adding tracks to one.
"""
import base64, json, os, secrets, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlparse

HOST = "127.0.0.1"
PORT = int(os.environ.get("STUB_SPOTIFY_PORT", 7102))
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "spotify_data.json"), encoding="utf-8") as f:
    DATA = json.load(f)

lock = threading.Lock()
codes, access, refresh = {}, {}, {}   # code -> (client, redirect); token -> expiry; token -> client
playlists = {p["id"]: {"id": p["id"], "name": p["name"], "tracks": []} for p in DATA["playlists"]}
player = {"current": DATA.get("playing"), "started": time.time(), "queue": []}


def track(tid):
    for t in DATA["tracks"]:
        if t["id"] == tid:
            return {"id": t["id"], "name": t["name"], "type": "track", "uri": "spotify:track:" + t["id"],
                    "duration_ms": t["duration_ms"], "artists": [{"name": t["artist"]}],
                    "album": {"name": t["album"], "images": [{"url": f"http://{HOST}:{PORT}/cover/{t['id']}.jpg"}]},
                    "external_urls": {"spotify": "https://open.spotify.com/track/" + t["id"]}}
    return None


def advance():
    """Moves the player on by the clock: each finished track makes way for the next queued one."""
    now = time.time()
    while player["current"]:
        ends = player["started"] + track(player["current"])["duration_ms"] / 1000
        if now < ends:
            return
        player["current"] = player["queue"].pop(0) if player["queue"] else None
        player["started"] = ends


class Api(BaseHTTPRequestHandler):
    def reply(self, status, body=None, headers=None):
        payload = json.dumps(body).encode("utf-8") if body is not None else b""
        self.send_response(status)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        if body is not None:
            self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(payload)))
        self.send_header("Connection", "close")  # Mono would reuse an HTTP/1.0 connection
        self.end_headers()
        self.wfile.write(payload)

    def error(self, status, message):
        self.reply(status, {"error": {"status": status, "message": message}})

    def log_message(self, fmt, *args):
        sys.stderr.write("spotify stub: " + fmt % args + "\n")

    def authorized(self):
        auth = self.headers.get("Authorization", "")
        if auth.startswith("Bearer ") and access.get(auth[7:], 0) > time.time():
            return True
        self.error(401, "The access token expired" if auth[7:] in access else "Invalid access token")
        return False

    def do_GET(self):
        url = urlparse(self.path)
        q, parts = parse_qs(url.query), url.path.strip("/").split("/")
        if url.path == "/authorize":
            client, redirect = q.get("client_id", [""])[0], q.get("redirect_uri", [""])[0]
            if client not in DATA["clients"] or not redirect:
                return self.error(400, "INVALID_CLIENT")
            code = secrets.token_urlsafe(16)
            codes[code] = (client, redirect)
            target = redirect + ("&" if "?" in redirect else "?") + urlencode({"code": code, "state": q.get("state", [""])[0]})
            return self.reply(302, headers={"Location": target})
        if not self.authorized():
            return
        with lock:
            advance()
            current = track(player["current"]) if player["current"] else None
            if url.path == "/v1/search":
                words = q.get("q", [""])[0].lower().replace(" - ", " ").split()
                hits = [track(t["id"]) for t in DATA["tracks"]
                        if words and all(w in (t["artist"] + " " + t["name"]).lower() for w in words)]
                return self.reply(200, {"tracks": {"items": hits[:int(q.get("limit", ["20"])[0])]}})
            if parts[:2] == ["v1", "tracks"] and len(parts) == 3:
                return self.reply(200, track(parts[2])) if track(parts[2]) else self.error(404, "Non existing id")
            if url.path in ("/v1/me/player/currently-playing", "/v1/me/player"):
                if not current:
                    return self.reply(204)
                progress = int((time.time() - player["started"]) * 1000)
                return self.reply(200, {"is_playing": True, "progress_ms": progress, "item": current,
                                        "currently_playing_type": "track"})
            if url.path == "/v1/me/player/queue":
                return self.reply(200, {"currently_playing": current, "queue": [track(t) for t in player["queue"]]})
            if url.path == "/v1/me/playlists":
                return self.reply(200, {"items": [{"id": p["id"], "name": p["name"], "tracks": {"total": len(p["tracks"])}}
                                                  for p in playlists.values()]})
            if parts[:2] == ["v1", "playlists"] and len(parts) == 4 and parts[3] == "tracks" and parts[2] in playlists:
                return self.reply(200, {"items": [{"track": track(t)} for t in playlists[parts[2]]["tracks"]]})
        self.error(404, "Service not found")

    def do_POST(self):
        url = urlparse(self.path)
        q, parts = parse_qs(url.query), url.path.strip("/").split("/")
        if url.path == "/api/token":
            return self.token()
        if not self.authorized():
            return
        with lock:
            advance()
            if url.path == "/v1/me/player/queue":
                tid = q.get("uri", [""])[0].rpartition(":")[2]
                if not track(tid):
                    return self.error(400, "Invalid track uri")
                if player["current"]:
                    player["queue"].append(tid)
                else:
                    player["current"], player["started"] = tid, time.time()
                return self.reply(204)
            if url.path == "/v1/me/player/next":
                player["current"] = player["queue"].pop(0) if player["queue"] else None
                player["started"] = time.time()
                return self.reply(204)
            if parts[:2] == ["v1", "playlists"] and len(parts) == 4 and parts[3] == "tracks":
                if parts[2] not in playlists:
                    return self.error(404, "Not found")
                uris = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}").get("uris", [])
                ids = [u.rpartition(":")[2] for u in uris]
                if not ids or not all(track(t) for t in ids):
                    return self.error(400, "Invalid track uri")
                playlists[parts[2]]["tracks"].extend(ids)
                return self.reply(201, {"snapshot_id": secrets.token_hex(8)})
        self.error(404, "Service not found")

    def token(self):
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()).items()}
        auth = self.headers.get("Authorization", "")
        if auth.startswith("Basic "):
            form["client_id"], _, form["client_secret"] = base64.b64decode(auth[6:]).decode().partition(":")
        client = form.get("client_id")
        if DATA["clients"].get(client) != form.get("client_secret"):
            return self.reply(400, {"error": "invalid_client"})
        answer = {"token_type": "Bearer", "expires_in": DATA["token_seconds"]}
        if form.get("grant_type") == "authorization_code":
            if codes.pop(form.get("code"), None) != (client, form.get("redirect_uri")):
                return self.reply(400, {"error": "invalid_grant"})
            answer["refresh_token"] = secrets.token_urlsafe(24)
            refresh[answer["refresh_token"]] = client
        elif form.get("grant_type") != "refresh_token" or refresh.get(form.get("refresh_token")) != client:
            return self.reply(400, {"error": "invalid_grant"})
        answer["access_token"] = secrets.token_urlsafe(24)
        access[answer["access_token"]] = time.time() + DATA["token_seconds"]
        self.reply(200, answer)


if __name__ == "__main__":
    print(f"spotify stub: http://{HOST}:{PORT}", flush=True)
    ThreadingHTTPServer((HOST, PORT), Api).serve_forever()
