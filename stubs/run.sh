#!/usr/bin/env bash
# Starts the stand-ins (API, SOCKS5 node, vmess node) and the client against them on 127.0.0.1;
# stops what it started when the window closes.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q
app=src/bin/Debug/net48
cp stubs/xray.exe "$app/"
pids=""
trap 'kill $pids 2>/dev/null' EXIT
python3 stubs/api_server.py 18080 & pids="$pids $!"
microsocks -i 127.0.0.1 -p 11080 -u node-user -P node-pass & pids="$pids $!"
v2ray -c stubs/vmess-node.json >/dev/null & pids="$pids $!"
export APP_API_URL=http://127.0.0.1:18080/ MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then mono "$app/BRIVIREX.exe"; else xvfb-run -a mono "$app/BRIVIREX.exe"; fi
