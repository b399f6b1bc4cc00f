#!/usr/bin/env bash
# Starts PostgreSQL and the SQL Server stand-in (stubs/SqlServerStandIn) on 127.0.0.1:$STANDIN_PORT
# (default 1433) in the background. Running it again while both are up changes nothing.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${STANDIN_PORT:-1433}

[ -n "$(pg_lsclusters -h)" ] || pg_createcluster "$(ls /usr/lib/postgresql | sort -V | tail -n 1)" main >/dev/null
service postgresql start >/dev/null
until pg_isready -q; do sleep 1; done
runuser -u postgres -- psql -qc "ALTER USER postgres PASSWORD 'standin'"
runuser -u postgres -- psql -tAc "SELECT 1 FROM pg_database WHERE datname = 'standin'" | grep -q 1 \
    || runuser -u postgres -- createdb standin

up() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
up && exit 0
dotnet build "$here/SqlServerStandIn" -c Release -o "$here/SqlServerStandIn/bin/out" -v q -nologo >/dev/null
STANDIN_PORT=$port nohup dotnet "$here/SqlServerStandIn/bin/out/SqlServerStandIn.dll" \
    >"${TMPDIR:-/tmp}/sqlserver-standin.log" 2>&1 &
for _ in $(seq 60); do up && exit 0; sleep 1; done
cat "${TMPDIR:-/tmp}/sqlserver-standin.log" >&2
exit 1
