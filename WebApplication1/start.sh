#!/usr/bin/env bash
# Builds the page and serves it: fastcgi-mono-server4 runs the web root (src) on a loopback port and
# nginx listens on 127.0.0.1:PORT in front of it. Both stop when this script ends.
# Usage: WebApplication1/start.sh [PORT]   (default 8080)
set -euo pipefail
port="${1:-8080}"
here="$(cd "$(dirname "$0")" && pwd)"
root="$here/src"
dotnet build "$here/WebApplication1.csproj" -nologo -v q >&2
tmp="$(mktemp -d)"
fcgi_port="$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')"
cat > "$tmp/nginx.conf" <<CONF
worker_processes 1;
daemon off;
pid $tmp/nginx.pid;
error_log $tmp/error.log;
events { worker_connections 64; }
http {
    access_log off;
    client_body_temp_path $tmp/body;
    fastcgi_temp_path $tmp/fastcgi;
    proxy_temp_path $tmp/proxy;
    uwsgi_temp_path $tmp/uwsgi;
    scgi_temp_path $tmp/scgi;
    server {
        listen 127.0.0.1:$port;
        root $root;
        location = / { rewrite ^ /Default.aspx last; }
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$fcgi_port;
        }
    }
}
CONF
pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; rm -rf "$tmp"; }
trap stop EXIT
trap 'exit 0' INT TERM
export MONO_IOMAP=all
fastcgi-mono-server4 /applications=/:"$root" /socket=tcp:127.0.0.1:"$fcgi_port" > "$tmp/fastcgi.log" 2>&1 &
pids+=($!)
nginx -c "$tmp/nginx.conf" -p "$tmp" &
pids+=($!)
echo "Serving http://127.0.0.1:$port/ (Ctrl-C stops)" >&2
wait -n "${pids[@]}"
