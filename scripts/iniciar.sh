#!/usr/bin/env bash
# Compila e abre o QuaviVex com o PostgreSQL pronto (sob Xvfb quando não há tela), depois de subir em 127.0.0.1
# os substitutos (stubs/) dos servidores que não se alcançam daqui. Cada um guarda o estado na pasta de dados.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/preparar.sh
dotnet build QuaviVex.sln -v q -nologo
DADOS="$PWD/C:\\QuaviVex"
mkdir -p "$DADOS"
# SEFAZ: o substituto do Unimake.DFe já usa 127.0.0.1:7645; NCM e CNPJ: chaves QuaviVex.NcmUrl e CnpjUrl do App.config.
export QUAVIVEX_LOJA_URL=http://127.0.0.1:7650 QUAVIVEX_ATUALIZACAO_URL=http://127.0.0.1:7651/app/versao.json \
  QUAVIVEX_BACKUP_NUVEM_URL=http://127.0.0.1:7652/api/backup.php QUAVIVEX_BANCOS_PIX_URL=http://127.0.0.1:7653
# Um substituto por vez; se já houver um rodando na porta, o novo sai sozinho.
subir() { local nome=$1; shift; nohup mono "stubs/$nome/bin/Debug/net48/$nome.exe" "$@" >>"$DADOS/$nome.log" 2>&1 & }
[ -f "$DADOS/empresas-cnpj.txt" ] || cp stubs/CnpjStandIn/empresas.txt "$DADOS/empresas-cnpj.txt"
subir SefazStandIn http://127.0.0.1:7645 "$DADOS/sefaz-standin.xml"
subir NcmStandIn http://127.0.0.1:7646 stubs/NcmStandIn/ncm.txt
subir CnpjStandIn http://127.0.0.1:7654 "$DADOS/empresas-cnpj.txt"
subir LojaVirtualStandIn "$QUAVIVEX_LOJA_URL" "$DADOS/loja-standin.json"
subir BancoPixStandIn "$QUAVIVEX_BANCOS_PIX_URL" "$DADOS/bancopix-standin.json"
subir BackupNuvemStandIn "$QUAVIVEX_BACKUP_NUVEM_URL" "$DADOS/backups-nuvem"
subir AtualizacaoStandIn 9.0.0 001_QuaviVexApp/bin/Debug/net48 "$QUAVIVEX_ATUALIZACAO_URL"
EXE=001_QuaviVexApp/bin/Debug/net48/QuaviVex.exe
if [ -n "${DISPLAY:-}" ]; then exec mono "$EXE"; else exec xvfb-run -a -s "-screen 0 1366x768x24" mono "$EXE"; fi
