#!/usr/bin/env bash
# Starts Back end on http://127.0.0.1:8080 and keeps it up until Ctrl-C, then stops all it started:
# PostgreSQL (a fresh database from db/), the SQL Server stand-in (stubs/SqlServer), the stand-in of the
# outside services (stubs/Services), the mail catcher (aiosmtpd), the ASP.NET FastCGI server and nginx.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")" && pwd)
RUN=$ROOT/.run
PG_PORT=${PG_PORT:-55432}
PG_BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
mkdir -p "$RUN"
cd "$ROOT"

log() { echo "start.sh: $*"; }

if [ "${SKIP_BUILD:-}" != 1 ]; then
    log "building"
    dotnet build src/PriraLia.csproj -nologo -v q
    dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q -o "$RUN/bin/SqlServer"
    dotnet build stubs/Services/Services.csproj -nologo -v q -o "$RUN/bin/Services"
fi

PIDS=()
stop() {
    trap - EXIT INT TERM
    log "stopping"
    for pid in "${PIDS[@]}"; do kill "$pid" 2>/dev/null || true; done
    wait 2>/dev/null || true
    su postgres -c "$PG_BIN/pg_ctl -D '$RUN/pg/data' -m fast stop" >/dev/null 2>&1 || true
}
trap stop EXIT INT TERM

log "PostgreSQL on 127.0.0.1:$PG_PORT"
rm -rf "$RUN/pg" "$RUN/mail" "$RUN/images" "$RUN/nginx"
mkdir -p "$RUN/pg" "$RUN/mail/new" "$RUN/mail/cur" "$RUN/mail/tmp" "$RUN/images/categories" "$RUN/images/games" "$RUN/nginx/logs" "$RUN/nginx/tmp"
chmod 755 "$RUN"
chown postgres "$RUN/pg"
su postgres -c "$PG_BIN/initdb -D '$RUN/pg/data' -U postgres --auth=trust -E UTF8" >/dev/null
su postgres -c "$PG_BIN/pg_ctl -D '$RUN/pg/data' -o '-p $PG_PORT -k $RUN/pg -c listen_addresses=127.0.0.1' -l '$RUN/pg/server.log' -w start" >/dev/null
psql -h 127.0.0.1 -p "$PG_PORT" -U postgres -q -c "CREATE DATABASE landetix" >/dev/null
for f in db/*.sql; do
    psql -h 127.0.0.1 -p "$PG_PORT" -U postgres -d landetix -q -v ON_ERROR_STOP=1 -v run="$RUN" -f "$f" >/dev/null
done

log "SQL Server stand-in on 127.0.0.1:1433"
PG_CONN="Host=127.0.0.1;Port=$PG_PORT;Username=postgres;Database=landetix" dotnet "$RUN/bin/SqlServer/SqlServer.dll" >"$RUN/sqlserver.log" 2>&1 &
PIDS+=($!)

log "outside services stand-in on 127.0.0.1:8091"
dotnet "$RUN/bin/Services/Services.dll" >"$RUN/services.log" 2>&1 &
PIDS+=($!)

log "mail on 127.0.0.1:2525, kept in $RUN/mail"
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$RUN/mail" >"$RUN/mail.log" 2>&1 &
PIDS+=($!)

log "ASP.NET FastCGI server on 127.0.0.1:9000"
fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:9000 >"$RUN/fastcgi.log" 2>&1 &
PIDS+=($!)

log "nginx on 127.0.0.1:8080"
sed "s#SRC_DIR#$ROOT/src#" conf/nginx.conf >"$RUN/nginx/nginx.conf"
nginx -p "$RUN/nginx" -c "$RUN/nginx/nginx.conf" >"$RUN/nginx.log" 2>&1 &
PIDS+=($!)

log "up: http://127.0.0.1:8080 (Ctrl-C stops)"
wait
