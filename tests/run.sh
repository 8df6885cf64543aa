#!/usr/bin/env bash
# The test command (README): restores and builds with the network, then runs every test under
# Xvfb inside a network namespace that holds only loopback, with a config folder of its own.
# Prints the runner's totals; exits non-zero on a failure. Needs root (unshare -n), mono, Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build GalteZa.Tests/GalteZa.Tests.csproj -nologo -v q -clp:ErrorsOnly
packages="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')"
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export XDG_CONFIG_HOME="$(mktemp -d)"
trap 'rm -rf "$XDG_CONFIG_HOME"' EXIT
log="$XDG_CONFIG_HOME/xunit.log"
rc=0
unshare -n bash -c '
  set -e
  ip link set lo up
  GALTEZA_SERVER=http://127.0.0.1 GALTEZA_PROBE=127.0.0.1 xvfb-run -a -s "-screen 0 1280x1024x24 -nolisten tcp" \
    mono "$0" GalteZa.Tests/bin/Debug/net48/GalteZa.Tests.dll -noshadow "$@"
' "$runner" "$@" 2>&1 | tee "$log" || rc=$?
# The runner's totals as one plain closing line.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" | tail -1 |
  { read -r t e f k && echo "xunit: $((t - f - k)) passed, $((e + f)) failed, $k skipped"; } || rc=${rc/#0/1}
exit "$rc"
