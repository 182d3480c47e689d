#!/bin/bash
# Serves the web applications on 127.0.0.1: ZenraVel at /ZenraVel/ and ZalteVo at /ZalteVo/, from their folders
# and the bin/ that the build fills, through Mono's fastcgi-mono-server4 behind nginx.
#   web.sh start   starts both and returns once they listen (build the solution first)
#   web.sh stop    stops them
# WEB_PORT (8080) is the HTTP port, the FastCGI server takes the next one; WEB_RUN_DIR (/tmp/zaltevo-web) holds
# the nginx configuration, the process ids and the servers' own logs.
set -e
src=$(cd "$(dirname "$0")/src" && pwd)
port=${WEB_PORT:-8080}
fastcgi_port=$((port + 1))
run=${WEB_RUN_DIR:-/tmp/zaltevo-web}

if [ "$1" = stop ]; then
    [ -f "$run/pids" ] && kill $(cat "$run/pids") 2>/dev/null || true
    rm -f "$run/pids"
    exit 0
fi
[ "$1" = start ] || { echo "Usage: $0 start|stop"; exit 1; }

mkdir -p "$run"
cat > "$run/nginx.conf" <<EOF
daemon off;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
    access_log $run/nginx-access.log;
    server {
        listen 127.0.0.1:$port;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$fastcgi_port;
        }
    }
}
EOF
fastcgi-mono-server4 --applications=/ZenraVel:"$src/ZenraVel",/ZalteVo:"$src/ZalteVo" \
    --socket=tcp:127.0.0.1:$fastcgi_port > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/pids"
nginx -p "$run" -c "$run/nginx.conf" > "$run/nginx.log" 2>&1 &
echo $! >> "$run/pids"

for i in $(seq 100); do
    if (exec 3<>/dev/tcp/127.0.0.1/$fastcgi_port && exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; then
        echo "Serving http://127.0.0.1:$port/ZenraVel/ and http://127.0.0.1:$port/ZalteVo/ (process ids in $run/pids)"
        exit 0
    fi
    sleep 0.2
done
echo "The servers did not start: see $run" >&2
"$0" stop
exit 1
