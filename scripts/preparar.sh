#!/usr/bin/env bash
# Instala o que falta numa máquina nova (Debian, como root) e deixa o PostgreSQL pronto em 127.0.0.1:5432.
set -euo pipefail
PACOTES="mono-complete libgdiplus xvfb xauth fonts-dejavu-core fonts-symbola postgresql poppler-utils openssl cups cups-client ghostscript"
FALTAM=""
for p in $PACOTES; do dpkg -s "$p" >/dev/null 2>&1 || FALTAM="$FALTAM $p"; done
if [ -n "$FALTAM" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $FALTAM >/dev/null
fi
VER=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$VER main" || pg_createcluster "$VER" main >/dev/null
pg_lsclusters -h | grep "^$VER main" | grep -q online || pg_ctlcluster "$VER" main start
for i in $(seq 1 30); do su postgres -c "psql -qtAc 'select 1'" >/dev/null 2>&1 && break; sleep 1; done
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\"" >/dev/null
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_database WHERE datname='quavivex'\"" | grep -q 1 \
  || su postgres -c "createdb quavivex"
# Impressora de cupom e gaveta (substituto do aparelho): fila CUPS "QuaviVexCupom" que acrescenta os bytes
# de cada trabalho em /var/spool/quavivex/cupom.prn (backend scripts/cups-quavivex-arquivo).
install -m 755 "$(dirname "$0")/cups-quavivex-arquivo" /usr/lib/cups/backend/quavivex-arquivo
mkdir -p /var/spool/quavivex && chmod 777 /var/spool/quavivex
pgrep -x cupsd >/dev/null || /usr/sbin/cupsd
for i in $(seq 1 20); do lpstat -r >/dev/null 2>&1 && break; sleep 0.5; done
lpstat -v QuaviVexCupom >/dev/null 2>&1 || lpadmin -p QuaviVexCupom -E -v quavivex-arquivo:/var/spool/quavivex/cupom.prn
