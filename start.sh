#!/usr/bin/env bash
# Builds, bundles and starts the window from the repo root, beside the stand-ins in stubs/.
set -e
cd "$(dirname "$0")"
for folder in packages/scanner stubs; do [ -d $folder/node_modules ] || npm ci --prefix $folder --no-audit --no-fund; done
dotnet build src -c Release -o out/build -v quiet -nologo
mkbundle --simple --deps -L /usr/lib/mono/4.5 -L /usr/lib/mono/4.5/Facades -L out/build --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config -o out/minemaps-desktop out/build/MineMaps.Desktop.exe > /dev/null
node stubs/minecraft-server.js 25565 > out/minecraft-server.log 2>&1 &
server=$!
node stubs/contributions-server.js 8787 > out/contributions-server.log 2>&1 &
trap "kill $server $!" EXIT
PATH="$PWD/stubs:$PATH" CONTRIBUTIONS_ENDPOINT=http://127.0.0.1:8787/api/contributions out/minemaps-desktop
