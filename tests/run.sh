#!/usr/bin/env bash
# The README's test command: restarts the host on a fresh copy of the sample ERP, with the tests' variants of
# Web.config as further applications (/variante, /grupo: the same LorlenoAPI.svc and bin), then runs the tests.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"

applications=""
for variant in variante grupo; do
    cp src/LorlenoAPI.svc "tests/$variant/"
    ln -sfn ../../src/bin "tests/$variant/bin"
    applications="$applications,/$variant:$root/tests/$variant"
done

pkill -f fastcgi-mono-server4 || true
pkill -f stubs/SqlServer/bin || true
while (exec 3<>/dev/tcp/127.0.0.1/9000) 2>/dev/null || (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; do sleep 1; done

APPLICATIONS="$applications" host/start.sh
dotnet test tests/LorlenoApiTests.csproj "$@"
