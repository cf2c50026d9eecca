#!/usr/bin/env bash
# Starts the example: builds it, runs the SSISDB stand-in on example/data, runs the example under
# Mono (in a virtual display when there is none) and stops the stand-in when the example closes.
set -euo pipefail
cd "$(dirname "$0")/.."
port="${1:-14330}"

node SsmsPygmyExtension/scripts/prepare-webview.mjs
dotnet build example/Example.csproj
dotnet build stubs/SsisDb/SsisDb.csproj

mono stubs/SsisDb/bin/Debug/net48/SsisDb.exe example/data "$port" &
server=$!
trap 'kill "$server"' EXIT

display=()
if [ -z "${DISPLAY:-}" ]; then
    display=(xvfb-run -a)
fi
"${display[@]}" mono example/bin/Debug/net48/unix/SsmsPygmyExtension.Example.exe "$port"
