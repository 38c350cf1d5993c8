#!/usr/bin/env bash
# Serves the GroupGridSample site with fastcgi-mono-server4 behind nginx, in the foreground.
# Settings: PORT (nginx, default 8080), FCGI_PORT (mono, default PORT+1), SITE_DIR (the site folder).
set -eu
root=$(cd "$(dirname "$0")" && pwd)
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-$((PORT + 1))}
SITE_DIR=$(cd "${SITE_DIR:-$root/002_GroupGridSample/src/GroupGridSample}" && pwd)

if [ ! -f "$SITE_DIR/bin/GroupGridSample.dll" ]; then
    dotnet build "$root/002_GroupGridSample/src/GroupGridSample/GroupGridSample.csproj"
fi

tmp=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; wait; rm -rf "$tmp"' EXIT
trap 'exit 0' INT TERM
cat > "$tmp/nginx.conf" <<CONF
user root;
pid $tmp/nginx.pid;
error_log $tmp/error.log;
events {}
http {
    access_log off;
    client_body_temp_path $tmp/body;
    fastcgi_temp_path $tmp/fastcgi;
    proxy_temp_path $tmp/proxy;
    server {
        listen 127.0.0.1:$PORT;
        root $SITE_DIR;
        index Default.aspx;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
        }
    }
}
CONF

fastcgi-mono-server4 /applications=/:"$SITE_DIR" /socket=tcp:127.0.0.1:"$FCGI_PORT" &
nginx -p "$tmp" -c "$tmp/nginx.conf" -e "$tmp/error.log" -g 'daemon off;' &
echo "Serving $SITE_DIR at http://localhost:$PORT/"
wait -n
