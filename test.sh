#!/usr/bin/env bash
# Builds the window and runs every test; installs the scanner's npm packages when missing.
set -e
cd "$(dirname "$0")"
[ -d packages/scanner/node_modules ] || npm ci --prefix packages/scanner --no-audit --no-fund
dotnet test tests
