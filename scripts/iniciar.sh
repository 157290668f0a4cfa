#!/usr/bin/env bash
# Compila e abre o QuaviVex com o PostgreSQL pronto (sob Xvfb quando não há tela).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/preparar.sh
dotnet build 001_QuaviVexApp/QuaviVex.App.csproj -v q -nologo
# Substituto da SEFAZ / NFS-e (stubs/SefazStandIn) em QUAVIVEX_SEFAZ_URL (padrão http://127.0.0.1:7645), com o estado
# na pasta de dados; se já houver um rodando nessa porta, o novo sai sozinho.
dotnet build stubs/SefazStandIn/SefazStandIn.csproj -v q -nologo
mkdir -p 'C:\QuaviVex'
QUAVIVEX_SEFAZ_DADOS="${QUAVIVEX_SEFAZ_DADOS:-$PWD/C:\\QuaviVex/sefaz-standin.xml}" \
  nohup mono stubs/SefazStandIn/bin/Debug/net48/SefazStandIn.exe >>'C:\QuaviVex/sefaz-standin.log' 2>&1 &
# Substituto do download da tabela NCM do Siscomex (stubs/NcmStandIn) em http://127.0.0.1:7646, para onde aponta
# a chave "QuaviVex.NcmUrl" do App.config (Auxiliares › Relação NCM › Atualizar da Receita).
dotnet build stubs/NcmStandIn/NcmStandIn.csproj -v q -nologo
nohup mono stubs/NcmStandIn/bin/Debug/net48/NcmStandIn.exe >>'C:\QuaviVex/ncm-standin.log' 2>&1 &
# Substituto da consulta de CNPJ (stubs/CnpjStandIn) em http://127.0.0.1:7654, para onde aponta a chave
# "QuaviVex.CnpjUrl" do App.config; as empresas vêm de C:\QuaviVex/empresas-cnpj.txt (copiado do exemplo na 1ª vez).
dotnet build stubs/CnpjStandIn/CnpjStandIn.csproj -v q -nologo
[ -f 'C:\QuaviVex/empresas-cnpj.txt' ] || cp stubs/CnpjStandIn/empresas.txt 'C:\QuaviVex/empresas-cnpj.txt'
nohup mono stubs/CnpjStandIn/bin/Debug/net48/CnpjStandIn.exe http://127.0.0.1:7654 "$PWD/C:\\QuaviVex/empresas-cnpj.txt" \
  >>'C:\QuaviVex/cnpj-standin.log' 2>&1 &
EXE=001_QuaviVexApp/bin/Debug/net48/QuaviVex.exe
if [ -n "${DISPLAY:-}" ]; then exec mono "$EXE"; else exec xvfb-run -a -s "-screen 0 1366x768x24" mono "$EXE"; fi
