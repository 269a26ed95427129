#!/usr/bin/env bash
# Builds, bundles and starts the window from the repo root, beside the stand-ins in stubs/.
set -e
cd "$(dirname "$0")"
[ -d packages/scanner/node_modules ] || npm ci --prefix packages/scanner --no-audit --no-fund
dotnet build src -c Release -o out/build -v quiet -nologo
mkbundle --simple --deps -L /usr/lib/mono/4.5 -L /usr/lib/mono/4.5/Facades -L out/build --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config -o out/minemaps-desktop out/build/MineMaps.Desktop.exe > /dev/null
PATH="$PWD/stubs:$PATH" out/minemaps-desktop
