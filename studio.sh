#!/usr/bin/env bash
# Installs what the program needs (Debian packages), builds it with its stand-ins, and then
#   bash studio.sh test    runs all the tests
#   bash studio.sh start   starts the program
# both on the project's own network (stubs/lan.sh) with the queue stand-in (stubs/queue.sh).
# Needs root.
set -eu
cd "$(dirname "$0")"
packages="mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil libmono-system-net-http4.0-cil ca-certificates-mono xvfb xauth iproute2 openssl"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends $packages
fi
for project in src stubs/queue stubs/dms tests; do dotnet build -nologo -v q "$project"; done
case "${1:-}" in
    test) export TMPDIR=$(mktemp -d); trap 'rm -rf "$TMPDIR"' EXIT
        stubs/lan.sh stubs/queue.sh xvfb-run -a dotnet test --no-build tests ;;
    start) if [ -n "${DISPLAY:-}" ]; then display=; else display="xvfb-run -a"; fi
        stubs/lan.sh stubs/queue.sh $display mono src/bin/Debug/net48/Studio.exe ;;
    *) echo "uso: bash studio.sh test|start" >&2; exit 2 ;;
esac
