#!/usr/bin/env bash
# Builds the service and starts what is not running: PostgreSQL, the SQL Server stand-in on a new copy of the
# sample ERP, mono-fastcgi-server4 with the application folder src/ at /, and nginx on 127.0.0.1:8080.
# Waits until the service answers and leaves them running. APPLICATIONS adds applications as ",/path:folder".
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" src/Web.config; }
wait_for() { for _ in $(seq 120); do "$@" && return 0; sleep 1; done; echo "start.sh: gave up waiting for: $*" >&2; return 1; }

dotnet build src/TelleTo.csproj -nologo -v q
dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q

if ! listening 5432; then
    pg_ctlcluster "$(ls /etc/postgresql | sort -V | tail -n 1)" main start
    wait_for listening 5432
fi

if ! listening 1433; then
    database=$(setting BaseDatos) user=$(setting Usuario_BD) password=$(setting Password)
    runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<SQL
drop database if exists $database with (force);
drop role if exists $user;
create role $user login password '$password';
create database $database owner $user;
SQL
    PGPASSWORD=$password psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U "$user" -d "$database" \
        -f stubs/SqlServer/schema.sql -f stubs/SqlServer/sample.sql
    nohup dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 1433 >/tmp/lorleno-sqlserver.log 2>&1 &
    wait_for listening 1433
fi

if ! listening 9000; then
    nohup fastcgi-mono-server4 "/applications=/:$root/src${APPLICATIONS:-}" /socket=tcp:127.0.0.1:9000 \
        >/tmp/lorleno-fastcgi.log 2>&1 &
    wait_for listening 9000
fi

listening 8080 || nginx -p "$root/" -c host/nginx.conf
wait_for curl -sf -o /dev/null "http://127.0.0.1:8080/LorlenoAPI.svc/getPerfilCredito?agente=1"
echo "LorlenoAPI at http://127.0.0.1:8080/LorlenoAPI.svc/"
