#!/usr/bin/env python3
"""Stand-in for the chat server, the stream API and the sign-in service, for local runs only.

- Chat: a small IRC server on 127.0.0.1:6667 (PASS/NICK/JOIN/PART, PING, PRIVMSG relayed to the
  other clients in the channel).
- Sign-in on 127.0.0.1:7101/oauth2: authorize (implicit grant, approved at once for the account
  that twitch_data.json gives the client id) and validate.
- Stream API on 127.0.0.1:7101/helix: users, moderators, VIPs, subscriptions, followers from
  twitch_data.json (read on each request, so a run can edit it); predictions kept from what the
  program sends.

`python3 twitch.py` serves; `python3 twitch.py say NICK "TEXT"` joins the chat as NICK, says TEXT
and prints what the channel answers for a few seconds.
"""
import json, os, secrets, socket, socketserver, sys, threading, time, uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlparse

HOST = "127.0.0.1"
IRC_PORT = int(os.environ.get("STUB_IRC_PORT", 6667))
HTTP_PORT = int(os.environ.get("STUB_TWITCH_PORT", 7101))
DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "twitch_data.json")
CHANNEL = "streamer"

tokens = {}        # access token -> {"client_id", "login", "scopes"}
predictions = []   # newest last, in the API's own shape
lock = threading.Lock()
irc_clients = []   # [nick, set of channels, socket file]


def data():
    with open(DATA, encoding="utf-8") as f:
        return json.load(f)


def user_id(login):
    users = data()["users"]
    return str(1000 + users.index(login)) if login in users else None


def login_of(uid):
    users = data()["users"]
    i = int(uid) - 1000 if uid and uid.isdigit() else -1
    return users[i] if 0 <= i < len(users) else None


class Irc(socketserver.StreamRequestHandler):
    def handle(self):
        me = [None, set(), self.wfile]
        with lock:
            irc_clients.append(me)
        try:
            for raw in self.rfile:
                line = raw.decode("utf-8", "replace").rstrip("\r\n")
                cmd, _, rest = line.partition(" ")
                cmd = cmd.upper()
                if cmd == "NICK":
                    me[0] = rest.strip().lower()
                    self.send(f":tmi.twitch.tv 001 {me[0]} :Welcome, GLHF!")
                elif cmd == "JOIN":
                    for ch in rest.split(","):
                        me[1].add(ch.strip().lower())
                        self.send(f":{me[0]}!{me[0]}@{me[0]}.tmi.twitch.tv JOIN {ch.strip().lower()}")
                elif cmd == "PART":
                    me[1].discard(rest.strip().lower())
                elif cmd == "PING":
                    self.send("PONG " + rest)
                elif cmd == "PRIVMSG":
                    target, _, text = rest.partition(" :")
                    relay(me, target.strip().lower(), text)
                elif cmd == "QUIT":
                    break
        finally:
            with lock:
                irc_clients.remove(me)

    def send(self, line):
        with lock:
            self.wfile.write((line + "\r\n").encode("utf-8"))


def relay(sender, channel, text):
    line = f":{sender[0]}!{sender[0]}@{sender[0]}.tmi.twitch.tv PRIVMSG {channel} :{text}\r\n".encode("utf-8")
    with lock:
        for other in irc_clients:
            if other is not sender and channel in other[1]:
                try:
                    other[2].write(line)
                except OSError:
                    pass


class Api(BaseHTTPRequestHandler):
    def reply(self, status, body=None, headers=None):
        payload = json.dumps(body).encode("utf-8") if body is not None else b""
        self.send_response(status)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(payload)))
        self.send_header("Connection", "close")  # Mono would reuse an HTTP/1.0 connection
        self.end_headers()
        self.wfile.write(payload)

    def error(self, status, message):
        self.reply(status, {"error": self.responses[status][0], "status": status, "message": message})

    def query(self):
        return parse_qs(urlparse(self.path).query)

    def body(self):
        return json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")

    def caller(self):
        """The token's account when the token is known and sent with its own client id."""
        auth = self.headers.get("Authorization", "")
        token = tokens.get(auth.split(" ", 1)[-1]) if auth.startswith("Bearer ") else None
        if token and token["client_id"] == self.headers.get("Client-Id"):
            return token
        self.error(401, "Invalid OAuth token or Client-Id")
        return None

    def log_message(self, fmt, *args):
        sys.stderr.write("twitch stub: " + fmt % args + "\n")

    def do_GET(self):
        path, q = urlparse(self.path).path, self.query()
        if path == "/oauth2/authorize":
            return self.authorize(q)
        if path == "/oauth2/validate":
            auth = self.headers.get("Authorization", "")
            token = tokens.get(auth[6:]) if auth.startswith("OAuth ") else None
            if not token:
                return self.error(401, "invalid access token")
            return self.reply(200, {"client_id": token["client_id"], "login": token["login"], "scopes": token["scopes"],
                                    "user_id": user_id(token["login"]), "expires_in": 14400})
        if not self.caller():
            return
        if path == "/helix/users":
            found = [login for login in q.get("login", []) if user_id(login)]
            return self.reply(200, {"data": [{"id": user_id(l), "login": l, "display_name": l} for l in found]})
        roles = {"/helix/moderation/moderators": "moderators", "/helix/channels/vips": "vips",
                 "/helix/subscriptions": "subscribers", "/helix/channels/followers": "followers"}
        if path in roles:
            broadcaster = login_of(q.get("broadcaster_id", [""])[0])
            if not broadcaster:
                return self.error(400, "Missing or unknown broadcaster_id")
            listed = data()["roles"].get(broadcaster, {}).get(roles[path], [])
            wanted = [login_of(u) for u in q.get("user_id", [])] or listed
            return self.reply(200, {"data": [{"user_id": user_id(l), "user_login": l} for l in wanted if l in listed]})
        if path == "/helix/predictions":
            bid = q.get("broadcaster_id", [""])[0]
            return self.reply(200, {"data": [p for p in reversed(predictions) if p["broadcaster_id"] == bid]})
        self.error(404, "Not Found")

    def authorize(self, q):
        client_id, redirect = q.get("client_id", [""])[0], q.get("redirect_uri", [""])[0]
        login = data()["clients"].get(client_id)
        if not login or not redirect:
            return self.error(400, "invalid client or redirect_uri")
        token = secrets.token_hex(15)
        scopes = q.get("scope", [""])[0].split()
        tokens[token] = {"client_id": client_id, "login": login, "scopes": scopes}
        fragment = urlencode({"access_token": token, "scope": " ".join(scopes), "state": q.get("state", [""])[0],
                              "token_type": "bearer"})
        self.reply(302, headers={"Location": redirect + "#" + fragment})

    def prediction_call(self):
        """The caller's token and the request body for /helix/predictions, else None."""
        if urlparse(self.path).path != "/helix/predictions":
            return self.error(404, "Not Found")
        token = self.caller()
        return (token, self.body()) if token else None

    def do_POST(self):
        call = self.prediction_call()
        if not call:
            return
        token, b = call
        if b.get("broadcaster_id") != user_id(token["login"]):
            return self.error(403, "The broadcaster_id must match the user in the OAuth token")
        outcomes = b.get("outcomes") or []
        if not b.get("title") or not 2 <= len(outcomes) <= 10 or not 30 <= b.get("prediction_window", 0) <= 1800:
            return self.error(400, "title, 2-10 outcomes and a prediction_window of 30-1800 s are required")
        with lock:
            if any(p["broadcaster_id"] == b["broadcaster_id"] and p["status"] in ("ACTIVE", "LOCKED") for p in predictions):
                return self.error(400, "A prediction is already running")
            prediction = {"id": str(uuid.uuid4()), "broadcaster_id": b["broadcaster_id"], "title": b["title"],
                          "winning_outcome_id": None, "prediction_window": b["prediction_window"], "status": "ACTIVE",
                          "created_at": datetime.now(timezone.utc).isoformat(),
                          "outcomes": [{"id": str(uuid.uuid4()), "title": o.get("title"), "users": 0,
                                        "channel_points": 0} for o in outcomes]}
            predictions.append(prediction)
        self.reply(200, {"data": [prediction]})

    def do_PATCH(self):
        call = self.prediction_call()
        if not call:
            return
        b = call[1]
        with lock:
            found = [p for p in predictions if p["id"] == b.get("id") and p["broadcaster_id"] == b.get("broadcaster_id")]
            if not found:
                return self.error(404, "Prediction not found")
            p, status = found[0], b.get("status")
            allowed = {"LOCKED": ("ACTIVE",), "CANCELED": ("ACTIVE", "LOCKED"), "RESOLVED": ("ACTIVE", "LOCKED")}
            if p["status"] not in allowed.get(status, ()):
                return self.error(400, f"Cannot change a {p['status']} prediction to {status}")
            if status == "RESOLVED":
                if b.get("winning_outcome_id") not in [o["id"] for o in p["outcomes"]]:
                    return self.error(400, "winning_outcome_id is not an outcome of this prediction")
                p["winning_outcome_id"] = b["winning_outcome_id"]
            p["status"] = status
        self.reply(200, {"data": [p]})


def say(nick, text, seconds=4):
    with socket.create_connection((HOST, IRC_PORT)) as s:
        s.sendall(f"PASS oauth:none\r\nNICK {nick}\r\nJOIN #{CHANNEL}\r\n".encode())
        time.sleep(0.3)
        s.sendall(f"PRIVMSG #{CHANNEL} :{text}\r\n".encode())
        s.settimeout(seconds)
        try:
            while True:
                chunk = s.recv(4096)
                if not chunk:
                    break
                for line in chunk.decode("utf-8", "replace").splitlines():
                    if " PRIVMSG " in line:
                        print(line)
        except socket.timeout:
            pass


if __name__ == "__main__":
    if sys.argv[1:2] == ["say"]:
        say(sys.argv[2], sys.argv[3])
        sys.exit(0)
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    irc = socketserver.ThreadingTCPServer((HOST, IRC_PORT), Irc)
    threading.Thread(target=irc.serve_forever, daemon=True).start()
    print(f"twitch stub: chat on {HOST}:{IRC_PORT}, api and sign-in on http://{HOST}:{HTTP_PORT}", flush=True)
    ThreadingHTTPServer((HOST, HTTP_PORT), Api).serve_forever()
