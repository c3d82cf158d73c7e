#!/usr/bin/env bash
# ./site.sh start  builds the site, starts PostgreSQL, fastcgi-mono-server4 and nginx: http://127.0.0.1:8080/
# ./site.sh stop   stops what start started
# ./site.sh test   builds, starts, runs the tests under mono, stops; non-zero when a test fails
set -euo pipefail
top=$(cd "$(dirname "$0")" && pwd)
web="$top/src"
run="$top/.run"

build() {
    dotnet build "$web/PicApp1.csproj" -nologo -v q
}

start_db() {
    pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
    runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
SELECT 'CREATE ROLE picup LOGIN PASSWORD ''picup''' WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'picup') \gexec
SELECT 'CREATE DATABASE picup OWNER picup' WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = 'picup') \gexec
\c picup
CREATE EXTENSION IF NOT EXISTS postgis;
SQL
    PGPASSWORD=picup psql -q -h 127.0.0.1 -U picup -d picup -v ON_ERROR_STOP=1 -f "$web/App_Data/picup.sql" 2>&1 | grep -v NOTICE || true
}

start() {
    build
    start_db
    mkdir -p "$run/tmp" "$web/App_Data/mail" "$web/App_Data/tables"
    stop_web
    nohup fastcgi-mono-server4 /applications=/:"$web" /socket=tcp:127.0.0.1:9000 /printlog=false \
        >"$run/fastcgi.log" 2>&1 &
    echo $! >"$run/fastcgi.pid"
    cat >"$run/nginx.conf" <<CONF
user root;
daemon on;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
    access_log off;
    client_max_body_size 50m;
    client_body_temp_path $run/tmp;
    server {
        listen 127.0.0.1:8080;
        root $web;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
CONF
    nginx -c "$run/nginx.conf" -p "$run"
    for _ in $(seq 1 120); do
        code=$(curl -s -o /dev/null -w '%{http_code}' -m 60 http://127.0.0.1:8080/ || true)
        [ "$code" != 000 ] && [ "$code" != 502 ] && { echo "The site serves http://127.0.0.1:8080/"; return 0; }
        sleep 1
    done
    echo "The site did not answer; see $run/fastcgi.log" >&2
    return 1
}

stop_web() {
    [ -f "$run/nginx.pid" ] && nginx -c "$run/nginx.conf" -p "$run" -s stop 2>/dev/null || true
    [ -f "$run/fastcgi.pid" ] && kill "$(cat "$run/fastcgi.pid")" 2>/dev/null || true
    rm -f "$run/nginx.pid" "$run/fastcgi.pid"
    sleep 1
}

stop() {
    stop_web
    pg_ctlcluster 15 main stop 2>/dev/null || true
}

test() {
    dotnet build "$top/tests/Tests.csproj" -nologo -v q
    start
    local rc=0
    mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
        "$top/tests/bin/Tests.dll" -noshadow || rc=$?
    stop
    return $rc
}

"${1:?usage: ./site.sh start|stop|test}"
