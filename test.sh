#!/bin/bash
# Builds NQueue, starts the SQL Server stand-in (stubs/SqlServer) with Database/NQueue.sql,
# waits until it listens, runs the tests against it, and stops it.
set -euo pipefail
cd "$(dirname "$0")"
PORT=14330
dotnet build NQueue.slnx
dotnet build stubs/SqlServer/SqlServer.csproj -o stubs/SqlServer/bin/standin
dotnet stubs/SqlServer/bin/standin/SqlServer.dll $PORT Database/NQueue.sql > stubs/SqlServer/bin/standin.log 2>&1 &
SERVER=$!
trap 'kill $SERVER 2>/dev/null || true' EXIT
for i in $(seq 1 60); do
  kill -0 $SERVER 2>/dev/null || { cat stubs/SqlServer/bin/standin.log; exit 1; }
  (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null && break
  sleep 1
done
dotnet test NQueue.slnx --no-build "$@"
