#!/usr/bin/env bash
# Builds the window and runs every test; installs the npm packages of the scanner and the stand-ins when missing.
set -e
cd "$(dirname "$0")"
# The window test needs a display.
[ -n "$DISPLAY" ] || exec xvfb-run -a "$0" "$@"
for folder in packages/scanner stubs; do [ -d $folder/node_modules ] || npm ci --prefix $folder --no-audit --no-fund; done
dotnet test tests
