#!/usr/bin/env bash
# Starts the client against the stand-ins in stubs/: builds when needed, then, inside a network
# namespace that holds only loopback, starts the helpdesk server stand-in on 127.0.0.1:80 with
# stubs/HelpdeskServer/data.json and the program with GALTEZA_SERVER=http://127.0.0.1 and
# GALTEZA_PROBE=127.0.0.1, on $DISPLAY (xvfb-run's Xvfb when there is none).
# Extra arguments (such as --dev) go to the program. Needs root (unshare -n), mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
app=src/bin/Debug/net48/GalteZa.exe
srv=stubs/HelpdeskServer/bin/Debug/net48/HelpdeskServer.exe
if [ ! -f "$app" ] || [ ! -f "$srv" ] || [ -n "$(find src stubs -newer "$app" -type f ! -path '*/bin/*' ! -path '*/obj/*' | head -1)" ]; then
  dotnet build src/GalteZa.csproj -nologo -v q
  dotnet build stubs/HelpdeskServer/HelpdeskServer.csproj -nologo -v q
  touch "$app"
fi
exec unshare -n bash -c '
  set -e
  ip link set lo up
  mono "$0" http://127.0.0.1:80/ stubs/HelpdeskServer/data.json & server=$!
  trap "kill $server 2>/dev/null || true" EXIT
  sleep 1
  if [ -n "${DISPLAY:-}" ]; then x=(); else x=(xvfb-run -a -s "-screen 0 1280x1024x24 -nolisten tcp"); fi
  GALTEZA_SERVER=http://127.0.0.1 GALTEZA_PROBE=127.0.0.1 "${x[@]}" mono "$1" "${@:2}"
' "$srv" "$app" "$@"
