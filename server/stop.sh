#!/usr/bin/env bash
# Stops the nginx and fastcgi-mono-server4 (with the programs it started) that server/start.sh
# started for DIR.
#   server/stop.sh DIR
[ $# -ge 1 ] || { echo "usage: $0 DIR" >&2; exit 2; }
run="$1/run"
if [ -f "$run/nginx.pid" ]; then kill "$(cat "$run/nginx.pid")" 2>/dev/null; rm -f "$run/nginx.pid"; fi
if [ -f "$run/fastcgi.pid" ]; then
  pid=$(cat "$run/fastcgi.pid")
  # Programs the server started (a recorder's ffmpeg) go with it.
  pkill -TERM -P "$pid" 2>/dev/null
  kill "$pid" 2>/dev/null
  for i in $(seq 1 20); do kill -0 "$pid" 2>/dev/null || break; sleep 0.5; done
  kill -9 "$pid" 2>/dev/null
  rm -f "$run/fastcgi.pid"
fi
exit 0
