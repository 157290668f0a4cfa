#!/usr/bin/env bash
# Compila tudo e roda todos os testes (PostgreSQL e janelas sob Xvfb).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/preparar.sh
xvfb-run -a dotnet test QuaviVex.sln
