#!/usr/bin/env bash
# Builds the Web API site and serves it on 127.0.0.1: fastcgi-mono-server4 runs the ASP.NET site,
# nginx listens on PORT and hands every request to it. Recordings, the database, logs and the
# built site go under DIR. Ctrl-C stops both, as does `server/stop.sh DIR` (with -d, start.sh
# returns once the server is up).
#   server/start.sh [-d] DIR [PORT]      (PORT defaults to 8080)
# Needs the Debian packages mono-complete, mono-fastcgi-server4 and nginx-light.
set -euo pipefail
detach=0
if [ "${1:-}" = "-d" ]; then detach=1; shift; fi
[ $# -ge 1 ] || { echo "usage: $0 [-d] DIR [PORT]" >&2; exit 2; }
repo="$(cd "$(dirname "$0")/.." && pwd)"
mkdir -p "$1"
dir="$(cd "$1" && pwd)"
port="${2:-8080}"
fcgi_port=$((port + 1))
site="$dir/site"
run="$dir/run"
export MONO_IOMAP=all
# The tools the server runs by name (cmd.exe for piped ffmpeg conversions) are the stand-ins in stubs/bin.
export PATH="$repo/stubs/bin:$PATH"

echo "Building the site..."
dotnet build "$repo/CalneVo.Interview.Data.WebApi/CalneVo.Interview.Data.WebApi.csproj" -v:q -nologo >"$dir/build.log" 2>&1 \
  || { tail -20 "$dir/build.log"; echo "build failed (see $dir/build.log)"; exit 1; }

# The site: Global.asax, Web.config, views, content and bin/, with this folder's paths set.
src="$repo/CalneVo.Interview.Data.WebApi/src"
rm -rf "$site"
mkdir -p "$site/App_Data" "$site/Areas/HelpPage" "$dir/Recordings" "$dir/logs" "$run/nginx"
cp -r "$src/Global.asax" "$src/Web.config" "$src/Views" "$src/Content" "$src/bin" "$site/"
cp -r "$src/Areas/HelpPage/Views" "$site/Areas/HelpPage/"
cp "$src/bin/CalneVo.Interview.Data.WebApi.xml" "$site/App_Data/XmlDocument.xml"
sed -i -e "s|key=\"RecordingFileDir\" value=\"[^\"]*\"|key=\"RecordingFileDir\" value=\"$dir/Recordings\"|" \
       -e "s|fileName=\"[^\"]*\"|fileName=\"$dir/logs/server.log\"|" \
       -e "s|key=\"VodServerAddress\" value=\"[^\"]*\"|key=\"VodServerAddress\" value=\"http://127.0.0.1:$port/vod/\"|" "$site/Web.config"

cat >"$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $dir/logs/nginx-error.log;
events { worker_connections 256; }
http {
  access_log $dir/logs/nginx-access.log;
  client_body_temp_path $run/nginx/body;
  fastcgi_temp_path $run/nginx/fastcgi;
  proxy_temp_path $run/nginx/proxy;
  uwsgi_temp_path $run/nginx/uwsgi;
  scgi_temp_path $run/nginx/scgi;
  client_max_body_size 0;
  server {
    listen 127.0.0.1:$port;
    root $site;
    # The recording files, as the streaming server serves them for downloads.
    location /recordings/ { alias $dir/Recordings/; }
    location / {
      fastcgi_pass 127.0.0.1:$fcgi_port;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_read_timeout 600s;
      fastcgi_buffering off;
    }
  }
}
CONF

stop() { "$repo/server/stop.sh" "$dir"; }
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fcgi_port /printlog=true >"$dir/logs/fastcgi.log" 2>&1 &
echo $! >"$run/fastcgi.pid"
nginx -c "$run/nginx.conf" -p "$run" -g "daemon on;" || { stop; exit 1; }
[ $detach -eq 1 ] || trap 'stop; exit 0' INT TERM

# The first request runs the application's start-up.
url="http://127.0.0.1:$port/"
for i in $(seq 1 180); do
  code=$(curl -s -o /dev/null -w '%{http_code}' "$url" || true)
  [ "$code" != "000" ] && [ "$code" != "502" ] && break
  sleep 1
done
if grep -q "WebApi Initialization complete" "$dir/logs/server.log" 2>/dev/null; then
  echo "Server started: $url  (API: ${url}api/v1/, help: ${url}Help)"
else
  echo "The server did not complete its start-up (HTTP $code); see $dir/logs/server.log and $dir/logs/fastcgi.log"
  stop; exit 1
fi
[ $detach -eq 1 ] && exit 0
echo "Ctrl-C stops it."
while kill -0 "$(cat "$run/fastcgi.pid")" 2>/dev/null; do sleep 1; done
stop
