#!/usr/bin/env bash
# Installs what is missing (Debian packages; NuGet packages come by restore), builds the search
# engine, the panel and the tests, starts the Firebird server and runs the tests under Mono.
set -eu
cd "$(dirname "$0")"
need=""
for p in mono-complete python3-pyftpdlib samba iproute2 gcc; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need
fi
./firebird.sh
dotnet build tests/Tests.csproj -nologo -v q
# Settings live in a registry of the run's own, and backslashed paths map to folders.
export MONO_IOMAP=all MONO_REGISTRY_PATH="$(mktemp -d)"
cd tests/bin
mono xunit.console.exe BeldaLio.Tests.dll -noshadow
