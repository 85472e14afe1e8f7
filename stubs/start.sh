#!/usr/bin/env bash
# Starts the stand-ins of this folder on 127.0.0.1, points the program's settings at them
# (AppConfig.json beside Bot.exe), puts the xdg-open stand-in on PATH and starts the program
# (under xvfb-run when there is no display). Build first: dotnet build src/Bot.csproj
set -eu
here=$(cd "$(dirname "$0")" && pwd)
out="$here/../src/bin/Debug/net48"
python3 "$here/twitch.py" & python3 "$here/spotify.py" & python3 "$here/updates.py" &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
python3 - "$out/AppConfig.json" "$here" <<'PY'
import json, os, sys
path, stubs = sys.argv[1], sys.argv[2]
config = json.load(open(path, encoding="utf-8-sig")) if os.path.exists(path) else {}
config.update(ChatServerHost="127.0.0.1", ChatServerPort=6667, TwitchApiUrl="http://127.0.0.1:7101/helix",
              TwitchAuthUrl="http://127.0.0.1:7101/oauth2", SpotifyAccountsUrl="http://127.0.0.1:7102",
              SpotifyApiUrl="http://127.0.0.1:7102/v1", UpdateInfoUrl="http://127.0.0.1:7103/twitchbot/bot_info.json",
              ChromePath=os.path.join(stubs, "chrome"))
for key, value in dict(BotClientId="bot-client", StreamerClientId="streamer-client",
                       SpotifyClientId="spotify-client", SpotifyClientSecret="spotify-secret").items():
    config[key] = config.get(key) or value
json.dump(config, open(path, "w"), indent=2)
PY
cd "$out"
export PATH="$here:$PATH"
if [ -n "${DISPLAY:-}" ]; then mono Bot.exe; else xvfb-run -a mono Bot.exe; fi
