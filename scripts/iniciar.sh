#!/usr/bin/env bash
# Compila e abre o QuaviVex com o PostgreSQL pronto (sob Xvfb quando não há tela).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/preparar.sh
dotnet build 001_QuaviVexApp/QuaviVex.App.csproj -v q -nologo
EXE=001_QuaviVexApp/bin/Debug/net48/QuaviVex.exe
if [ -n "${DISPLAY:-}" ]; then exec mono "$EXE"; else exec xvfb-run -a -s "-screen 0 1366x768x24" mono "$EXE"; fi
