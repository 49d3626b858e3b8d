#!/usr/bin/env bash
# CaldaVel Secure Ad Hoc Transfer: ./sat.sh build | test | start [PORT] | stop [PORT]
# start serves the site on 127.0.0.1 through nginx and mono-fastcgi-server4 (default port 8080).
set -euo pipefail
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
WEB="$ROOT/src/web"

build() {
    cd "$ROOT"
    npm install --no-audit --no-fund --silent
    mkdir -p "$WEB/jQuery" "$WEB/assets/css"
    cp node_modules/jquery/dist/jquery.js "$WEB/jQuery/jQuery.js"
    cp node_modules/jqmodal/jqModal.js "$WEB/assets/js/jqModal.js"
    cp node_modules/jqmodal/examples/jqModal.css "$WEB/assets/css/jqModal.css"
    dotnet build "$ROOT/SAT.slnx" -nologo -v quiet
}

start() {
    local port="${1:-${SAT_PORT:-8080}}"
    local fcgi=$((port + 1)) RUN="$ROOT/.run/$port"
    # A build inside an && or || list would go on past a failed step (set -e is off there).
    if [ ! -f "$WEB/bin/CaldaVel.SAT.Web.dll" ] || [ ! -f "$WEB/jQuery/jQuery.js" ]; then build; fi
    mkdir -p "$RUN/tmp"
    [ -f "$WEB/App_Data/eftserver.xml" ] || cp "$WEB/App_Data/eftserver.seed.xml" "$WEB/App_Data/eftserver.xml"
    cat > "$RUN/nginx.conf" <<CONF
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 64; }
http {
    access_log $RUN/nginx-access.log;
    client_body_temp_path $RUN/tmp/body;
    fastcgi_temp_path $RUN/tmp/fastcgi;
    proxy_temp_path $RUN/tmp/proxy;
    uwsgi_temp_path $RUN/tmp/uwsgi;
    scgi_temp_path $RUN/tmp/scgi;
    server {
        listen 127.0.0.1:$port;
        root $WEB;
        index sendmail.aspx;
        location / {
            fastcgi_pass 127.0.0.1:$fcgi;
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
        }
    }
}
CONF
    (cd "$WEB" && exec setsid fastcgi-mono-server4 "/applications=/:$WEB/" "/socket=tcp:127.0.0.1:$fcgi" > "$RUN/fastcgi.log" 2>&1 < /dev/null) &
    echo $! > "$RUN/fastcgi.pid"
    nginx -c "$RUN/nginx.conf" -p "$RUN" -e "$RUN/nginx-error.log"
    for _ in $(seq 1 120); do
        if curl -sf -o /dev/null "http://127.0.0.1:$port/sendmail.aspx"; then
            echo "SAT is running at http://127.0.0.1:$port/sendmail.aspx"
            return 0
        fi
        sleep 1
    done
    echo "SAT did not answer on port $port: see $RUN/fastcgi.log" >&2
    return 1
}

stop() {
    local RUN="$ROOT/.run/${1:-${SAT_PORT:-8080}}" pid pids
    pids=$(cat "$RUN/nginx.pid" "$RUN/fastcgi.pid" 2>/dev/null || true)
    [ -f "$RUN/nginx.pid" ] && nginx -c "$RUN/nginx.conf" -p "$RUN" -e "$RUN/nginx-error.log" -s stop 2>/dev/null || true
    [ -f "$RUN/fastcgi.pid" ] && kill -- "-$(cat "$RUN/fastcgi.pid")" 2>/dev/null || true
    # Wait until both have let go of their ports.
    for pid in $pids; do
        for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
    done
    rm -f "$RUN/nginx.pid" "$RUN/fastcgi.pid"
    echo "SAT stopped"
}

case "${1:-}" in
    build) build ;;
    test) build; dotnet test "$ROOT/tests/SAT.Tests/SAT.Tests.csproj" -nologo ;;
    start) start "${2:-}" ;;
    stop) stop "${2:-}" ;;
    *) echo "usage: $0 build | test | start [PORT] | stop [PORT]" >&2; exit 2 ;;
esac
