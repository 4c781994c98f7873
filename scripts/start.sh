#!/usr/bin/env bash
# Builds ProyectoCarga and starts it on 127.0.0.1: the SQL Server stand-in (stubs/SqlServer) on port 1433,
# fastcgi-mono-server4 on port 9000 and nginx on port 8080. Stays in the foreground; stops them when interrupted.
set -euo pipefail
cd "$(dirname "$0")/.."
mkdir -p run
dotnet build src/ProyectoCarga.csproj -nologo -v q
dotnet build stubs/SqlServer -nologo -v q
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait' EXIT
trap 'exit 130' INT TERM
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll run/EasyGestionEmpresarial.db src/App_Data/EasyGestionEmpresarial.sql &
pids+=($!)
fastcgi-mono-server4 /applications=/ProyectoCarga:"$PWD/src" /socket=tcp:127.0.0.1:9000 > run/mono.log 2>&1 &
pids+=($!)
nginx -p "$PWD/" -c scripts/nginx.conf &
pids+=($!)
echo "http://127.0.0.1:8080/ProyectoCarga/"
wait
