#!/usr/bin/env bash
# Builds Start.exe into out/ and the app into out/App/, then runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Start/Start.csproj -c Release -o out
dotnet build ElteLin/ElteLin.csproj -c Release -o out/App
# ABOUT's buttons and F1 open these beside Start.exe.
cp LICENSE NOTICE README.md out/
dotnet test tests/ElteLin.Tests -c Release "$@"
